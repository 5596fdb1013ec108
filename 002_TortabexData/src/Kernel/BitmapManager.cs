/*
 * Tracks which blocks of a paged block store are in use and hands out free ones. Each page keeps a
 * bitmap in its block 0 and a page-map record in its block 1: byte 0 is a flag (0 listed, 1 full),
 * bytes 1 to 8 hold the previous page and bytes 9 to 16 the next. These links chain pages that
 * still have room into a list headed by page 0. Allocation tries a preferred page, then walks that
 * list, and grows the store by one page when nothing is found. Public methods lock the SyncRoot
 * shared with BlocksManager, and bitmap routines reload the shared buffers from disk before using
 * them.
 */
using System;
using Tortabex.Data.Common.Helpers;

namespace Tortabex.Data
{
    namespace Kernel
    {
        #region BitmapManager
        public partial class BitmapManager
        {
            #region Instance members declarations
            /// <summary>
            /// Same lock object as BlocksManager, so bitmap changes and block I/O are serialized on
            /// one monitor.
            /// </summary>
            private object _syncRoot;
            private BlocksManager _blocks;
            /// <summary>
            /// Scratch copy of one page's bitmap block, with one bit per block of the page. Block
            /// offset in the page = byte index * 8 + (bit - 1), using 1-based bit numbers.
            /// </summary>
            private byte[] _bitmapBuffer;
            /// <summary>
            /// Scratch copy of one page's map record (block 1 of the page), reused for neighbour
            /// records while links are updated.
            /// </summary>
            private byte[] _pageMapBuffer;
            /// <summary>
            /// Only the first MaxBlocksPerBitmap / 8 bytes of a bitmap are scanned, with integer
            /// division: 1000 and 1003 both give 125 bytes. Blocks past that range are never handed
            /// out by the scans.
            /// </summary>
            private ushort _maxBlocksPerBitmap;
            /// <summary>
            /// Lowest page that may still have a free block; pages below it are reported full
            /// without their bitmap being read. It is lowered when a page is freed, and moved up by
            /// one when that very page is declared full.
            /// </summary>
            private ulong _presumedFirstFreePage;
            #endregion

            #region Public accessors
            #region SyncRoot

            public object SyncRoot
            {
                get { return _syncRoot; }
                private set { _syncRoot = value; }
            }

            #endregion

            #region Blocks

            public BlocksManager Blocks
            {
                get { return _blocks; }
                protected set { _blocks = value; }
            }

            #endregion
            #endregion

            #region Buffers accessors
            private byte[] BitmapBuffer
            {
                get { return _bitmapBuffer; }
                set { _bitmapBuffer = value; }
            }
            #endregion

            #region Public constructors
            public BitmapManager(BlocksManager blocks, ushort maxBlocksPerBitmap)
            {
                Blocks = blocks;

                // The check runs before blocks is dereferenced for SyncRoot or BlockSize.
                if (Blocks == null) throw new ArgumentNullException("Blocks");

                SyncRoot = blocks.SyncRoot;

                // Both buffers hold exactly one block, matching the full-block reads and writes
                // done on them below.
                BitmapBuffer = new byte[Blocks.BlockSize];
                PageMapBuffer = new byte[Blocks.BlockSize];
                PresumedFirstFreePage = 0;

                MaxBlocksPerBitmap = maxBlocksPerBitmap;

                // An empty store gets its first page, so page 0, the head of the page list, exists
                // before any other call.
                if (Blocks.Page_Count == 0) Blocks.Page_Extend();
            }

            #endregion

            #region MaxBlocksPerBitmap

            public UInt16 MaxBlocksPerBitmap
            {
                get { return _maxBlocksPerBitmap; }
                private set { _maxBlocksPerBitmap = value; }
            }

            #endregion

            #region Low disk bitmap accessors

            private void DiskBitmap_Load(ulong pageId)
            {
                // A page's bitmap lives in its first block: page 3 with PageSize 1024 reads block
                // 3072.
                Blocks.Block_Low_Read(pageId * Blocks.PageSize, BitmapBuffer, 0, Blocks.BlockSize, 0);
            }

            private void DiskBitmap_Save(ulong pageId)
            {
                Blocks.Block_Low_Write(pageId * Blocks.PageSize, BitmapBuffer, 0, Blocks.BlockSize, 0);
            }

            private void DiskBitmap_Clear(ulong pageId)
            {
                Blocks.Block_Low_Clear(pageId * Blocks.PageSize);
            }

            #endregion
        }
        #endregion

        #region BitmapManager page map
        partial class BitmapManager
        {
            #region Properties and accessors
            private ulong PresumedFirstFreePage
            {
                get { return _presumedFirstFreePage; }
                set { _presumedFirstFreePage = value; }
            }

            private byte[] PageMapBuffer
            {
                get { return _pageMapBuffer; }
                set { _pageMapBuffer = value; }
            }
            #endregion

            private ulong PageMap_GetFirstFreeMap()
            {
                return PageMap_GetFirstFreeMap(false);
            }

            /// <summary>
            /// Walks the page list from PresumedFirstFreePage along next links and returns the
            /// first page whose flag byte is 0. With exigePageClear, that page must also be unused
            /// in the bytes checked. Pages passed over are declared full, which unlinks them. 0 is
            /// returned both for page 0 and when the walk dead-ends, so callers then try page 0.
            /// </summary>
            private ulong PageMap_GetFirstFreeMap(bool exigePageClear)
            {
                ulong w_result = PresumedFirstFreePage;
                // A hint past the last page means there is nothing to walk, and 0 sends callers to
                // page 0.
                if (!(w_result < Blocks.Page_Count)) return 0;

                ulong w_nextMap = 0;
                ulong w_previousMap = 0;
                // Defaults to true so that, when no clear page is required, the flag test alone
                // decides.
                bool w_exigePageClear = true;

                while (true)
                {
                    // The map record is the page's block 1: page 3 with PageSize 1024 reads block
                    // 3073.
                    Blocks.Block_Low_Read(w_result * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);

                    if (exigePageClear)
                    {
                        // Counting with checkOnlyIfClear returns 1 only if no set bit is met in
                        // the bytes it inspects.
                        w_exigePageClear = Internal_GetFirstFreeBlockForPage(w_result, true, true) == 1;
                    }

                    if (PageMapBuffer[0] == 0 && w_exigePageClear)
                    {
                        return w_result;
                    }
                    
                    // Page 0 is the list head and is not declared full here unless a clear page is
                    // required. Other pages are unlinked before the walk moves on.
                    if (w_result != 0 || exigePageClear)
                    {
                        w_previousMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                        w_nextMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);

                        PageMap_DeclareAsFull(w_result);

                        // Next and previous both pointing back at the page means it was alone in
                        // the list, so the walk ends.
                        if (w_nextMap == w_result && w_previousMap == w_result)
                        {
                            return 0;
                        }
                        else if (w_nextMap!=w_result) w_result = w_nextMap;
                        else return 0;
                    }
                    else if (w_result == 0)
                    {
                        // For page 0 its bitmap decides: if it has room, it is returned even
                        // though its flag byte is not 0.
                        if (PageMap_IsAllocatable(w_result))
                        {
                            return w_result;
                        }
                        else
                        {
                            w_previousMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                            w_nextMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);

                            if (w_nextMap == w_result && w_previousMap == w_result)
                            {
                                return 0;
                            }
                            else if (w_nextMap != w_result) w_result = w_nextMap;
                            else return 0;
                        }
                    }
                }
            }

            private Boolean PageMap_IsAllocatable(ulong pageId)
            {
                return Internal_ContainsFreeBlockInPage(pageId);
            }

            /// <summary>
            /// Puts a page that has a free block back in the list, right after page 0, and clears
            /// its flag. Returns false if the page has no room or is already linked.
            /// </summary>
            private Boolean PageMap_DeclareAsFree(ulong pageId)
            {
                // Lowered first, otherwise the allocatable check below would answer false for a
                // page under the hint without reading its bitmap.
                if (PresumedFirstFreePage > pageId) PresumedFirstFreePage = pageId;

                if (PageMap_IsAllocatable(pageId))
                {
                    Blocks.Block_Low_Read(pageId * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);

                    // Flag 0 alone does not prove the page is linked, so the previous page's next
                    // link is checked; if it already points here, nothing is written.
                    if (PageMapBuffer[0] == 0)
                    {
                        ulong w_previousMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                        Blocks.Block_Low_Read(w_previousMap * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                        if (BitConvertionHelper.ReadUInt64(PageMapBuffer, 9) == pageId)
                        {
                            return false;
                        }
                    }

                    // Reloaded because PageMapBuffer may hold the previous page's record from the
                    // check above.
                    Blocks.Block_Low_Read(pageId * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                    PageMapBuffer[0] = 0;
                    Blocks.Block_Low_Write(pageId * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);

                    // Page 0 is the head, so it only gets its flag cleared and is not inserted.
                    if (pageId != 0)
                    {
                        // Insertion after the head sets head.next = page, page.prev = 0, page.next
                        // = old head.next, and old next.prev = page. For example, list 0→5 with
                        // page 7 becomes 0→7→5. With only the head listed, old next is 0 itself,
                        // so the head's previous link becomes the page.
                        Blocks.Block_Low_Read(1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                        ulong w_nextMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);

                        BitConvertionHelper.WriteUInt64(PageMapBuffer, 9, pageId);
                        Blocks.Block_Low_Write(1, PageMapBuffer, 0, Blocks.BlockSize, 0);

                        Blocks.Block_Low_Read(pageId * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                        BitConvertionHelper.WriteUInt64(PageMapBuffer, 1, 0);
                        BitConvertionHelper.WriteUInt64(PageMapBuffer, 9, w_nextMap);
                        Blocks.Block_Low_Write(pageId * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);

                        Blocks.Block_Low_Read(w_nextMap * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                        BitConvertionHelper.WriteUInt64(PageMapBuffer, 1, pageId);
                        Blocks.Block_Low_Write(w_nextMap * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                    }

                    return true;
                }
                else return false;
            }

            /// <summary>
            /// Removes the last page, but never page 0. The page is first unlinked from the list so
            /// no record points past the new end.
            /// </summary>
            public void Safe_PageTrim()
            {
                lock (SyncRoot)
                {
                    if (Blocks.Page_Count > 1)
                    {
                        PageMap_DeclareAsFull(Blocks.Page_Count - 1);
                        // Keeps the hint inside the remaining pages: with 5 pages and a hint of 4,
                        // it becomes 3, the new last page.
                        if (!(PresumedFirstFreePage < Blocks.Page_Count - 1))
                            PresumedFirstFreePage = Blocks.Page_Count - 2;
                        Blocks.Page_Trim();
                    }
                }
            }

            /// <summary>
            /// Sets a listed page's flag to 1 and unlinks it by joining its previous and next
            /// pages. Returns false without writing if the flag was already 1. Page 0 is flagged
            /// but stays the list head.
            /// </summary>
            private Boolean PageMap_DeclareAsFull(ulong pageId)
            {
                Blocks.Block_Low_Read(pageId * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                if (PageMapBuffer[0] == 0)
                {
                    // Advances the hint by one only when it pointed at this page, so it moves past
                    // a run of full low pages.
                    if (PresumedFirstFreePage == pageId) PresumedFirstFreePage += 1;
                    PageMapBuffer[0] = 1;

                    ulong w_previousMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                    ulong w_nextMap = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);

                    // The page's own record is written before the neighbours are read, because
                    // PageMapBuffer is reused for them.
                    Blocks.Block_Low_Write(pageId * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);

                    if (pageId != 0)
                    {
                        // Unlink sets prev.next = next, then next.prev = prev. If prev and next
                        // are the same page, both writes hit that one record in turn.
                        Blocks.Block_Low_Read(w_previousMap * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                        BitConvertionHelper.WriteUInt64(PageMapBuffer, 9, w_nextMap);
                        Blocks.Block_Low_Write(w_previousMap * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);

                        Blocks.Block_Low_Read(w_nextMap * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                        BitConvertionHelper.WriteUInt64(PageMapBuffer, 1, w_previousMap);
                        Blocks.Block_Low_Write(w_nextMap * Blocks.PageSize + 1, PageMapBuffer, 0, Blocks.BlockSize, 0);
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }

        }
        #endregion

        #region BitmapManager internal functions
        partial class BitmapManager
        {
            /// <summary>
            /// Indique si la page spécifiée contient ou pas au moins 1 block libre
            /// </summary>
            /// <param name="pageId"></param>
            /// <returns></returns>
            private Boolean Internal_ContainsFreeBlockInPage(ulong pageId)
            {
                // Pages below the hint count as full without a disk read.
                if (pageId < PresumedFirstFreePage) return false;

                DiskBitmap_Load(pageId);

                byte w_value = 0;
                // Same range as the allocator: only the first MaxBlocksPerBitmap/8 bytes.
                for (uint i = 0; i < MaxBlocksPerBitmap / 8; i++)
                {
                    w_value = BitmapBuffer[i];

                    // Byte 0 covers the reserved blocks 0 and 1; its bit 1 doubles as the
                    // page-full flag. Byte 0 counts as flagged full at 255 and as exhausted at
                    // 254, while other bytes are exhausted only at 255.
                    if (i == 0)
                    {
                        if (w_value == 255)
                        {
                            return false;
                        }
                    }

                    if (i > 0 && w_value != 255 ||
                        i == 0 && w_value != 254)
                    {
                        if (i == 0 && BitmapBuffer[0] == 255) throw new Exception("AIE");
                        return true;
                    }
                }

                // No byte had room, so the full flag is set, the page is unlinked, and then the
                // bitmap is saved. DeclareAsFull only touches PageMapBuffer, so the bitmap change
                // survives until the save.
                BitmapBuffer[0] = BitHelper.SetBit(BitmapBuffer[0], 1, true);
                PageMap_DeclareAsFull(pageId);
                DiskBitmap_Save(pageId);

                return false;
            }

            /// <summary>
            /// Cette méthode n'est appelée que lorsque le contenu des blocs 0 ou 1 indiquent qu'il y a au moins un block disponbible dans la page
            /// Retourne l'indentificateur du premier block disponible dans la page spécifiée ou 0 si aucun block n'est disponible
            /// </summary>
            /// <param name="pageId"></param>
            /// <returns></returns>
            private ulong Internal_GetFirstFreeBlockForPage(ulong pageId)
            {
                return Internal_GetFirstFreeBlockForPage(pageId, false);
            }

            private ulong Internal_GetFirstFreeBlockForPage(ulong pageId, bool onlyCounting)
            {
                return Internal_GetFirstFreeBlockForPage(pageId, onlyCounting, false);
            }

            /// <summary>
            /// Scans the page's bitmap bytes in order and, by default, claims the first clear bit
            /// and returns its block id, writing the bitmap back at once. With onlyCounting it
            /// returns the number of clear bits instead. With both flags it returns 1 unless a set
            /// bit is met in an inspected byte.
            /// </summary>
            private ulong Internal_GetFirstFreeBlockForPage(ulong pageId, bool onlyCounting, bool checkOnlyIfClear)
            {
                // Below the hint the page is treated as full, so 0 is returned; when counting, the
                // page adds nothing.
                if (pageId < PresumedFirstFreePage) return 0;

                DiskBitmap_Load(pageId);

                byte w_value = 0;
                int w_maxByteValue = MaxBlocksPerBitmap / 8;
                ulong w_result = 0;

                for (uint i = 0; i < w_maxByteValue; i++)
                {
                    w_value = BitmapBuffer[i];

                    if (i == 0)
                    {
                        // On a page's first touch, the full flag is cleared and bit 2 (block 1) is
                        // marked used, then persisted. This write also happens when only counting.
                        if (w_value == 0 || !BitHelper.IsBitSet(w_value, 2))
                        {
                            w_value = BitHelper.SetBit(w_value, 1, false);
                            w_value = BitHelper.SetBit(w_value, 2, true);
                            BitmapBuffer[0] = w_value;
                            DiskBitmap_Save(pageId);
                        }
                        else if (w_value == 255)
                        {
                            // Flagged full, so there is nothing to scan.
                            return 0;
                        }
                    }

                    if (i > 0 && w_value != 255 ||
                        i == 0 && w_value != 254)
                    {
                        if (i == 0 && BitmapBuffer[0] == 255) throw new Exception("AIE");

                        // Il y a au moins un block de libre
                        for (int j = 1; j <= 8; j++)
                        {
                            // Bits 1 and 2 of byte 0 stand for the reserved blocks 0 and 1 and are
                            // never claimed or counted.
                            if (i == 0 && j <= 2)
                            {
                                // Les blocks 0 et 1 doivent être ignorés
                            }
                            else
                            {
                                if (!BitHelper.IsBitSet(w_value, j))
                                {
                                    if (onlyCounting) w_result++;
                                    else
                                    {
                                        BitmapBuffer[i] = BitHelper.SetBit(w_value, j, true);

                                        DiskBitmap_Save(pageId);
                                        // Block id = page base + bit index. For example, page 2
                                        // with PageSize 1024, byte 1 and bit 3 gives 2048 + 8 + 2
                                        // = 2058.
                                        return pageId * Blocks.PageSize + i * 8 + (uint)(j - 1);
                                    }
                                }
                                else
                                {
                                    if (checkOnlyIfClear)
                                    {
                                        return 0;
                                    }
                                }
                            }
                        }

                        // When counting, the scan goes on to the next byte. When claiming, a byte
                        // judged to have room must yield a clear bit, otherwise a
                        // BitmapManagerFaultException is thrown.
                        if (onlyCounting) continue;
                        throw new BitmapManagerFaultException("Internal_GetFirstFreeBlockForPage");
                    }
                }

                // Counting returns here, so it never flags a page full, even when the count is 0.
                if (onlyCounting)
                {
                    if (checkOnlyIfClear) return 1;
                    else return w_result;
                }

                // No clear bit anywhere, so the page is flagged full on disk and unlinked from the
                // page list, and 0 is reported.
                BitmapBuffer[0] = BitHelper.SetBit(BitmapBuffer[0], 1, true);
                DiskBitmap_Save(pageId);
                PageMap_DeclareAsFull(pageId);

                return 0;
            }

            #region Safe calls
            /// <summary>
            /// Test and claim run under one SyncRoot acquisition, so no other locking caller can
            /// take the block in between. Nested locks on the same object are re-entrant. Returns
            /// false for reserved or already used blocks.
            /// </summary>
            public Boolean Bitmap_TryAllocateBlock(ulong blockId)
            {
                lock (SyncRoot)
                {
                    if (Bitmap_IsFreeBlock(blockId))
                    {
                        Bitmap_SetFreeBlock(blockId, false);
                        return true;
                    }

                    return false;
                }
            }
            #endregion

            /// <summary>
            /// Indique si le block spécifié est libre
            /// </summary>
            /// <param name="blockId"></param>
            /// <returns></returns>
            public Boolean Bitmap_IsFreeBlock(ulong blockId)
            {
                lock (SyncRoot)
                {
                    // Blocks 0 and 1 of every page hold the bitmap and the page map, so they are
                    // never free.
                    if (Bitmap_IsBitmapBlock(blockId)) return false;
                    ulong pageId = Blocks.Page_GetPageForBlock(blockId, out var w_bitmapIndex);

                    // The buffer array is also locked here, as Bitmap_AllocateNewPage does while
                    // it writes into it.
                    lock (BitmapBuffer)
                    {
                        DiskBitmap_Load(pageId);
                        // Bitmap index 10 sits in byte 1 at bit 10 - 8 + 1 = 3, the inverse of the
                        // byte * 8 + bit - 1 mapping the scan uses.
                        int w_byteIndex = (int)(w_bitmapIndex / 8);

                        return !BitHelper.IsBitSet(BitmapBuffer[w_byteIndex], (int)w_bitmapIndex - w_byteIndex * 8 + 1);
                    }
                }
            }

            /// <summary>
            /// Affecte au block spécifié l'état libre ou occupé
            /// </summary>
            /// <param name="blockId"></param>
            /// <param name="setAsFree"></param>
            public void Bitmap_SetFreeBlock(ulong blockId, Boolean setAsFree)
            {
                lock (SyncRoot)
                {
                    if (Bitmap_IsBitmapBlock(blockId))
                    {
                        throw new InvalidOperationException("Le block spécifié ne peut pas être modifié par Bitmap_SetFreeBlock");
                    }

                    ulong pageId = Blocks.Page_GetPageForBlock(blockId, out var w_bitmapIndex);
                    lock (BitmapBuffer)
                    {
                        DiskBitmap_Load(pageId);
                        int w_byteIndex = (int)(w_bitmapIndex / 8);
                        // A set bit means used, so freeing clears the bit and marking used sets
                        // it.
                        BitmapBuffer[w_byteIndex] = BitHelper.SetBit(BitmapBuffer[w_byteIndex], (int)w_bitmapIndex - w_byteIndex * 8 + 1, !setAsFree);

                        if (setAsFree)
                        {
                            // Freeing always clears the full flag, so the next scan reads the page
                            // instead of stopping at 255.
                            BitmapBuffer[0] = BitHelper.SetBit(BitmapBuffer[0], 1, false);
                        }

                        // Saved before relinking, because PageMap_DeclareAsFree reloads the bitmap
                        // from disk to check for room.
                        DiskBitmap_Save(pageId);

                        // Marking a block used leaves the page map alone; the page is unlinked
                        // only when a later scan finds no room.
                        if (setAsFree)
                        {
                            PageMap_DeclareAsFree(pageId);
                        }
                    }


                }
            }

            /// <summary>
            /// Indique si le block spécifié est un block de l'index
            /// </summary>
            /// <param name="blockId"></param>
            /// <returns></returns>
            public Boolean Bitmap_IsBitmapBlock(ulong blockId)
            {
                // Offsets 0 and 1 within a page are reserved: with PageSize 1024, blocks 1024 and
                // 1025 match and 1026 does not.
                return (blockId % Blocks.PageSize) <= 1;
            }
        }
        #endregion

        #region BitmapManager public methods
        partial class BitmapManager
        {
            /// <summary>
            /// Retourne la premire block disponible dans la page spécifiée identifiée par son numéro ou 0 si aucun block n'est disponible
            /// </summary>
            /// <param name="page">Numéro de la page</param>
            /// <returns></returns>
            public ulong Bitmap_GetFirstFreeBlockInPage(ulong page)
            {
                lock (SyncRoot)
                {
                    // Claims the block (marks it used) rather than only reporting it. A page below
                    // the hint, or one with no room, gives 0.
                    return Internal_GetFirstFreeBlockForPage(page);
                }
            }

            /// <summary>
            /// Retourne le premier block libre en fonction du parcours linéaire du bitmap
            /// Cette méthode n'affecte pas l'utilisation de cache
            /// </summary>
            public ulong Bitmap_LinearGetRealFirstFreeBlock(ulong startPage, ulong maxPage)
            {
                // Checked before the hint is applied. Once startPage has been raised to the hint,
                // an empty range just returns 0.
                if (startPage > maxPage) throw new ArithmeticException("startPage > maxPage");

                lock (SyncRoot)
                {
                    if (startPage < PresumedFirstFreePage) startPage = PresumedFirstFreePage;
                    if (startPage > maxPage) return 0;

                    Blocks.Check_PageId(startPage);
                    Blocks.Check_PageId(maxPage);

                    ulong w_result = 0;

                    // Each page tried claims its first clear bit, and pages found without room are
                    // flagged full along the way. Unlike Bitmap_GetFirstFreeBlock, the returned
                    // block's content is not cleared.
                    while (w_result == 0 && !(startPage > maxPage))
                    {
                        w_result = Internal_GetFirstFreeBlockForPage(startPage);
                        startPage++;
                    }

                    return w_result;
                }
            }

            /// <summary>
            /// Retourne l'indentifiant du premier block disponible
            /// Si preferedPage est spécifié cette méthode recherchera d'abord sur cette page avant de réaliser
            /// une recherche linéaire
            /// </summary>
            /// <returns></returns>
            public ulong Bitmap_GetFirstFreeBlock(ulong preferedPage)
            {
                lock (SyncRoot)
                {
                    // The preferred page is tried first. A page below the hint gives 0; a page
                    // without room also gives 0 and is flagged full.
                    ulong w_result = Internal_GetFirstFreeBlockForPage(preferedPage);

                    if (w_result == 0)
                    {
                        // Each failed attempt unlinks the page it tried, so the next
                        // PageMap_GetFirstFreeMap normally returns another page. The loop stops
                        // when the same page comes back twice in a row, meaning no progress.
                        ulong w_firstMap = PageMap_GetFirstFreeMap();
                        ulong w_map;

                        do
                        {
                            w_result = Internal_GetFirstFreeBlockForPage(PageMap_GetFirstFreeMap());
                            if (w_result == 0)
                            {
                                w_map = PageMap_GetFirstFreeMap();
                                if (w_firstMap == w_map)
                                {
                                    break;
                                }

                                w_firstMap = w_map;
                            }
                            else break;
                        } while (w_result == 0);
                    }

                    if (w_result != 0)
                    {
                        // A claimed block is cleared before it is handed out.
                        Blocks.Block_Low_Clear(w_result);
                    }

                    return w_result;
                }
            }

            /// <summary>
            /// Retourne l'indentifiant du premier block disponible
            /// Si preferedPage est spécifié cette méthode recherchera d'abord sur cette page avant de demander
            /// Une extension de la séquence
            /// </summary>
            /// <returns>Identifiant du block</returns>
            public ulong Bitmap_GetOrCreateFreeBlock(ulong preferedPage)
            {
                lock (SyncRoot)
                {
                    // Monitor locks are re-entrant, so the nested SyncRoot locks in the callee do
                    // not block this thread.
                    ulong w_result = Bitmap_GetFirstFreeBlock(preferedPage);

                    if (w_result == 0)
                    {
                        // The store is grown only when neither the preferred page nor any listed
                        // page has room.
                        w_result = Bitmap_AllocateNewPage();
                    }

                    return w_result;
                }
            }

            /// <summary>
            /// Grows the store by one page, prepares its bitmap and map blocks, links it into the
            /// page list and claims its first usable block. With PageSize 1024 and a new page 3,
            /// the result is block 3074, because offset 2 is the first non-reserved slot.
            /// </summary>
            private ulong Bitmap_AllocateNewPage()
            {
                ulong w_result = 0;
                lock (BitmapBuffer)
                {
                    Blocks.Page_Extend();

                    #region Extend 

                    // Clearing both reserved blocks gives an empty bitmap and a map record with
                    // flag 0 and both links 0.
                    Blocks.Block_Low_Clear((Blocks.Page_Count - 1) * Blocks.PageSize);
                    Blocks.Block_Low_Clear((Blocks.Page_Count - 1) * Blocks.PageSize + 1);
                    // BitmapBuffer serves as scratch for eight bytes of all ones. Bitmap routines
                    // reload it from disk before use, so this overwrite does not carry into the
                    // next scan.
                    BitConvertionHelper.WriteUInt64(BitmapBuffer, 0, UInt64.MaxValue);

                    Blocks.Block_Low_Write((Blocks.Page_Count - 1) * Blocks.PageSize + 1, BitmapBuffer, 0, 8, 17);

                    // Linking lowers the hint to the new page if needed and inserts the page after
                    // page 0.
                    PageMap_DeclareAsFree(Blocks.Page_Count - 1);

                    w_result = Bitmap_GetFirstFreeBlock(Blocks.Page_Count - 1);
                    // The page was just cleared and linked, so failing to claim a block on it is
                    // raised as a fault.
                    if (w_result == 0) throw new BitmapManagerFaultException("Impossible d'allouer le nouveau block");

                    #endregion
                }
                return w_result;
            }

            /// <summary>
            /// Retourne le nombre de block disponibl dans la page spécifiée
            /// </summary>
            /// <param name="pageId"></param>
            /// <returns></returns>
            public ulong Stat_GetPageFreeBlockCount(ulong pageId)
            {
                lock (SyncRoot)
                {
                    // Counts clear bits without claiming any, though the first touch of a page may
                    // still write its byte 0. Pages below the hint count 0.
                    return Internal_GetFirstFreeBlockForPage(pageId, true);
                }
            }

            /// <summary>
            /// Retourne le nombre total de blocks disponibles
            /// </summary>
            /// <returns></returns>
            public ulong Stat_GetTotalFreeBlockCount()
            {
                lock (SyncRoot)
                {
                    ulong w_result = 0;
                    // Sums every page, page 0 included; pages below PresumedFirstFreePage add 0
                    // without being read.
                    for (ulong i = 0; i < Blocks.Page_Count; i++)
                    {
                        w_result += Stat_GetPageFreeBlockCount(i);
                    }

                    return w_result;
                }
            }

            #region Bitmap_ClearBlock

            /// <summary>
            /// Efface le contenu du block spécifié
            /// </summary>
            /// <param name="node"></param>
            public void Bitmap_ClearBlock(ulong node)
            {
                lock (SyncRoot)
                {
                    // Only the block's content is erased; its bitmap bit stays as it is.
                    Blocks.Block_Low_Clear(node);
                }
            }
            #endregion
        }
        #endregion
    }
}
