/*
 * Exercises the stream repository and its helpers. DataStreamRepository hands out KernelStream
 * objects by id; these are written, released, flushed, copied and reopened from another stream.
 * The tests then check the data, the user header bytes and write refusal after reopening. Further
 * tests drive MiniAllocationLayer, the CachedStream and CachingLayer caches, DedicatedThreadPool
 * completion and stop, stream copying through MTMemoryBuffer, and the return of MTBufferItem
 * objects to their pool. Pattern and ReadAll supply repeatable data and full reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Tortabex.FileSystem.Repository;
using Tortabex.FileSystem.Repository.Caching;
using Tortabex.FileSystem.Repository.Logic;
using Tortabex.FileSystem.Repository.Streams;
using Xunit;

namespace Tortabex.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// Byte i is (i*7 + seed) truncated to 8 bits. For seed 1 it starts 1, 8, 15, 22, so nearby
        /// positions differ and a shifted read shows up.
        /// </summary>
        static byte[] Pattern(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        /// <summary>
        /// Reads from position 0 up to Length. The loop is needed because Read may return fewer
        /// bytes than requested.
        /// </summary>
        static byte[] ReadAll(Stream s)
        {
            byte[] data = new byte[s.Length];
            s.Position = 0;
            int read = 0;
            while (read < data.Length) read += s.Read(data, read, data.Length - read);
            return data;
        }

        [Fact]
        public void StreamsAndUserHeaderSurviveCopyAndReadOnlyReopen()
        {
            DedicatedThreadPool pool = new DedicatedThreadPool();
            DataStreamRepository repo = new DataStreamRepository(new MemoryStream(), 0, true, false, pool);
            ulong id1, id2, id3;
            repo.CreateStream(out id1).Write(Pattern(5000, 1), 0, 5000);
            repo.CreateStream(out id2).Write(Pattern(9000, 2), 0, 9000);
            KernelStream released = repo.CreateStream(out id3);
            released.Write(Pattern(10, 3), 0, 10);
            // Indices 0 and 511 are set so that both ends of the user header are checked after the
            // copy.
            repo.UserHeader[0] = 42;
            repo.UserHeader[511] = 43;
            // Releasing id3 marks the KernelStream still held for it as Deleted.
            repo.ReleaseStream(id3);
            Assert.True(released.Deleted);
            // Flush comes before CopyTo so that the copy holds the written streams and header.
            repo.Flush();
            MemoryStream copy = new MemoryStream();
            repo.CopyTo(copy);

            // Opened over the copy with false, true. Streams opened from it report CanWrite false
            // and reject writes.
            DataStreamRepository ro = new DataStreamRepository(copy, 0, false, true, pool);
            Assert.Equal(Pattern(5000, 1), ReadAll(ro.OpenStream(id1)));
            Assert.Equal(Pattern(9000, 2), ReadAll(ro.OpenStream(id2)));
            Assert.Equal(42, ro.UserHeader[0]);
            Assert.Equal(43, ro.UserHeader[511]);
            KernelStream s = ro.OpenStream(id1);
            Assert.False(s.CanWrite);
            Assert.ThrowsAny<Exception>(() => s.Write(new byte[1], 0, 1));
            pool.Stop();
        }

        [Fact]
        public void InvalidRepositoryArgumentsAreRefused()
        {
            // An empty stream opened with false, false has nothing valid to load. Passing true,
            // true together is refused as an argument error.
            Assert.Throws<InvalidDataException>(() => new DataStreamRepository(new MemoryStream(), 0, false, false, null));
            Assert.Throws<ArgumentException>(() => new DataStreamRepository(new MemoryStream(), 0, true, true, null));
        }

        [Fact]
        public void GrowingAndShrinkingKeepData()
        {
            DataStreamRepository repo = new DataStreamRepository(new MemoryStream(), 0, true, false, null);
            KernelStream grown = repo.CreateStream();
            grown.Write(Pattern(5000, 1), 0, 5000);
            // Writing one byte at 6000 after 5000 bytes leaves a 1000-byte gap that must read as
            // zeros.
            grown.Position = 6000;
            grown.Write(new byte[] { 9 }, 0, 1);
            byte[] data = ReadAll(grown);
            Assert.Equal(Pattern(5000, 1), data.Take(5000));
            Assert.All(data.Skip(5000).Take(1000), b => Assert.Equal(0, b));

            foreach (int length in new[] { 9000, 16000 })
            {
                KernelStream shrunk = repo.CreateStream();
                shrunk.Write(Pattern(20000, 2), 0, 20000);
                // Cutting 20000 bytes to 9000 or 16000 and growing back must zero everything past
                // the cut, not restore the old pattern.
                shrunk.SetLength(length);
                Assert.Equal(Pattern(length, 2), ReadAll(shrunk));
                shrunk.SetLength(20000);
                Assert.All(ReadAll(shrunk).Skip(length), b => Assert.Equal(0, b));
            }

            // 4000 embedded bytes and one full index block of 511 data blocks, then one more byte
            KernelStream full = repo.CreateStream();
            // 4000 + 511 × 4096 = 2,097,056 zero bytes; the byte written next must read back as
            // the stream's last byte.
            full.Write(new byte[4000 + 511 * 4096], 0, 4000 + 511 * 4096);
            full.Write(new byte[] { 9 }, 0, 1);
            Assert.Equal(9, ReadAll(full).Last());
        }

        [Fact]
        public void StreamsPastTwoGigabytesReadAndWriteInPlace()
        {
            // DeleteOnClose removes the multi-gigabyte temporary file when the using block ends.
            using (FileStream file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
            {
                KernelStream s = new DataStreamRepository(file, 0, true, false, null).CreateStream();
                // 3L << 30 is 3,221,225,472, past the int range, so positions and offsets must be
                // carried as 64-bit values.
                s.Position = 3L << 30;
                s.Write(Pattern(100, 8), 0, 100);
                byte[] buffer = new byte[100];
                s.Position = 3L << 30;
                Assert.Equal(100, s.Read(buffer, 0, 100));
                Assert.Equal(Pattern(100, 8), buffer);
                // The unwritten region before the data reads as zeros.
                s.Position = 0;
                Assert.Equal(100, s.Read(buffer, 0, 100));
                Assert.Equal(new byte[100], buffer);
            }
        }

        [Fact]
        public void ClosingKeepsWhatWasWrittenAndClosesStreamsOnce()
        {
            MemoryStream data = new MemoryStream();
            DataStreamRepository repo = new DataStreamRepository(data, 0, true, false, null);
            using (KernelStream deleted = repo.CreateStream())
                deleted.Delete();
            ulong id;
            KernelStream s = repo.CreateStream(out id);
            s.Write(Pattern(9000, 6), 0, 9000);
            // Calling Close twice must not throw. repo.Close must keep the 9000 bytes for the
            // reopen from a byte copy.
            s.Close();
            s.Close();
            repo.Close();
            DataStreamRepository reopened = new DataStreamRepository(new MemoryStream(data.ToArray()), 0, false, true, null);
            Assert.Equal(Pattern(9000, 6), ReadAll(reopened.OpenStream(id)));
        }

        [Fact]
        public void AllocationLayerReopensAndMovesItsLayout()
        {
            MemoryStream source = new MemoryStream();
            // Created with block size 512, which the Load below confirms by reading the same
            // source.
            MiniAllocationLayer layer = MiniAllocationLayer.Create(source, 0, 512, 1);
            ulong id = layer.AllocateBlock();
            // MapBlockPosition positions Data on the block, so it must come before each write or
            // read of that block.
            layer.MapBlockPosition(id, true);
            layer.Data.Write(Pattern(512, 7), 0, 512);
            Assert.Equal(512ul, MiniAllocationLayer.Load(source, 0).BlockSize);

            // After MoveTo the layer works on the new stream, and remapping the same id must give
            // the same bytes.
            layer.MoveTo(new MemoryStream(), false, 100);
            byte[] block = new byte[512];
            layer.MapBlockPosition(id, true);
            layer.Data.Read(block, 0, 512);
            Assert.Equal(Pattern(512, 7), block);
        }

        [Fact]
        public void CachedStreamReadsAndWritesThroughItsBlocks()
        {
            // Every byte starts as 0xAA, so any byte the cache writes wrongly shows up.
            MemoryStream target = new MemoryStream(Enumerable.Repeat((byte)0xAA, 128).ToArray());
            CachedStream cached = new CachedStream(target);
            cached.Position = 8;
            cached.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            cached.Flush();
            byte[] expected = Enumerable.Repeat((byte)0xAA, 128).ToArray();
            Array.Copy(new byte[] { 1, 2, 3, 4 }, 0, expected, 8, 4);
            // Only bytes 8 to 11 may change after the flush.
            Assert.Equal(expected, target.ToArray());

            CachedStream shortStream = new CachedStream(new MemoryStream(Pattern(100, 5)));
            byte[] buffer = new byte[10];
            shortStream.Position = 70;
            Assert.Equal(10, shortStream.Read(buffer, 0, 10));
            Assert.Equal(Pattern(100, 5).Skip(70).Take(10), buffer);
            shortStream.Position = 95;
            // From 95 only 5 of the 100 bytes remain, so Read returns 5.
            Assert.Equal(5, shortStream.Read(buffer, 0, 10));

            target = new MemoryStream();
            target.Write(new byte[100], 0, 100);
            cached = new CachedStream(target);
            cached.Position = 99;
            cached.Write(new byte[] { 7 }, 0, 1);
            // The write at 99 fills the last byte. Reading at 100 then returns 0, and the length
            // stays 100 after the flush.
            Assert.Equal(0, cached.Read(buffer, 0, 10));
            cached.Flush();
            Assert.Equal(100, target.Length);
        }

        [Fact]
        public void CachedWritesReachTheTargetAfterAReadAndOnDispose()
        {
            MemoryStream target = new MemoryStream(new byte[128]);
            CachedStream cached = new CachedStream(target);
            // The read loads data into the cache before the two writes at 8 and 70. Dispose must
            // write both of them to the target.
            cached.Read(new byte[1], 0, 1);
            cached.Position = 8;
            cached.Write(new byte[] { 5 }, 0, 1);
            cached.Position = 70;
            cached.Write(new byte[] { 6 }, 0, 1);
            cached.Dispose();
            Assert.Equal(6, target.ToArray()[70]);
            Assert.Equal(5, target.ToArray()[8]);
        }

        [Fact]
        public void UncachedWriteDropsEveryBlockItSpans()
        {
            MemoryStream target = new MemoryStream(new byte[256]);
            CachingLayer layer = new CachingLayer(target, 64);
            byte[] buffer = new byte[1];
            // Loads the data at offsets 64 and 0 into the layer before an uncached write.
            layer.Read(64, buffer, 0, 1);
            layer.Read(0, buffer, 0, 1);
            // Bytes 60 to 67 cross offset 64, so the write overlaps both earlier reads. Reading 66
            // must then return the new 5, not the stale 0.
            layer.Write(60, Enumerable.Repeat((byte)5, 8).ToArray(), 0, 8, false);
            layer.Read(66, buffer, 0, 1);
            Assert.Equal(5, buffer[0]);
        }

        [Fact]
        public void DedicatedThreadPoolRunsQueuedWorkThenStops()
        {
            DedicatedThreadPool pool = new DedicatedThreadPool();
            int done = 0;
            for (int i = 0; i < 50; i++)
                pool.QueueWorkItem(state => Interlocked.Increment(ref done));
            pool.EnsureCompletion();
            Assert.Equal(50, done);
            // After Stop, a queued item never runs, and EnsureCompletion still returns.
            pool.Stop();
            pool.QueueWorkItem(state => Interlocked.Increment(ref done));
            pool.EnsureCompletion();
            Assert.Equal(50, done);
        }

        [Fact]
        public void TwoCallersWaitingOnOnePoolBothReturn()
        {
            DedicatedThreadPool pool = new DedicatedThreadPool();
            for (int round = 0; round < 3; round++)
            {
                // The 30 ms pause lets a worker start the 100 ms item, so both callers wait on
                // running work.
                pool.QueueWorkItem(state => Thread.Sleep(100));
                Thread.Sleep(30);
                Thread[] callers = { new Thread(pool.EnsureCompletion), new Thread(pool.EnsureCompletion) };
                // Background threads keep a hung waiter from holding the test process open, and
                // Join(3000) fails the test instead.
                foreach (Thread caller in callers) { caller.IsBackground = true; caller.Start(); }
                foreach (Thread caller in callers) Assert.True(caller.Join(3000));
            }
            pool.Stop();
        }

        [Fact]
        public void CopyStreamsCopiesExactlyAndCanBeCancelled()
        {
            byte[] data = Pattern(70000, 4);
            MemoryStream target = new MemoryStream();
            // Copies exactly 70000 bytes through a buffer made with the arguments 4096 and 2.
            Assert.Equal(70000, MTBufferUtils.CopyStreams(new MTMemoryBuffer(4096, 2), new MemoryStream(data), target, 70000));
            Assert.Equal(data, target.ToArray());

            MemoryStream partial = new MemoryStream();
            long copied = MTBufferUtils.CopyStreamsUnsized(new MemoryStream(data), partial,
                delegate(long total, long done, ref bool cancel) { cancel = done >= 32768; });
            Assert.Equal(32768, copied);
            Assert.Equal(32768, partial.Length);

            // A zero argument is refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new MTMemoryBuffer(0, 1));
        }

        /// <summary>
        /// Counts every Dispose call, explicit or not, in a static counter shared by all instances.
        /// </summary>
        class CountingBufferItem : MTBufferItem
        {
            public static int Disposed;
            public CountingBufferItem(MTMemoryBuffer owner) : base(16, owner) { }
            public override void Dispose() { Interlocked.Increment(ref Disposed); base.Dispose(); }
        }

        /// <summary>
        /// NoInlining keeps item local to this call, so it is unreachable once the method returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DisposeFiveTimesThenDrop(MTMemoryBuffer pool)
        {
            MTBufferItem item = new CountingBufferItem(pool);
            for (int i = 0; i < 5; i++)
            {
                // Each Dispose returns the item to the pool, and AllocateBuffer hands the same
                // object straight back.
                item.Dispose();
                Assert.Same(item, pool.AllocateBuffer(false, false, 0));
            }
        }

        [Fact]
        public void ADroppedBufferIsFinalizedOnceHoweverOftenItWasDisposed()
        {
            MTMemoryBuffer pool = new MTMemoryBuffer(16, 1);
            DisposeFiveTimesThenDrop(pool);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Five explicit disposes plus one more after the collection make 6. KeepAlive holds
            // the pool, so only the item is dropped.
            Assert.Equal(6, CountingBufferItem.Disposed);
            GC.KeepAlive(pool);
        }
    }
}
