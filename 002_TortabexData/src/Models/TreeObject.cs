namespace Tortabex.Data.Models
{
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// Représente un objet arborescent dont la racine est accessible par la propriété Root. 
   /// </summary>
   /// <typeparam name="TItem">Type d'objet contenu dans l'arbre</typeparam>
   public abstract class TreeObject<TItem> : KeyObject where TItem : class
   {
      /// <summary>
      /// Type d'objet du sous arbre du root
      /// </summary>
      public class TreeItemObject : DeletableKeyObject
      {

         /// <summary>
         /// Représente les propriétés du conteneur associé
         /// </summary>
         public virtual
            TreeObject<TItem> Container
         {
            // Subclasses may replace the container; the constructor rejects null, so it is set
            // from the start.
            get; protected set;
         }

         public TreeItemObject(TreeObject<TItem> container, IEntry key)
            : base(key)
         {
            // Checked before storing because CanDelete and LoadKey dereference Container on every
            // call.
            if (container == null) throw new ArgumentNullException("container");
            Container = container;
         }

         public override bool CanDelete
         {
            get
            {
               // The tree root can never be deleted, even when the key itself is writable.
               return base.CanDelete && !Container._IsRootKey(Key);
            }
         }

         /// <summary>
         /// Obtient si cet objet est en lecture seule, c'est à dire aucune création/modification d'objet possible.
         /// </summary>
         public virtual bool ReadOnly
         {
            get
            {
               return Key.ReadOnly;
            }
         }

         /// <summary>
         /// Recherche un objet enfant correspondant au chemin choisi
         /// </summary>
         /// <param name="path">chemin pour l'objet</param>
         /// <returns>l'objet correspondant</returns>
         public virtual
            TItem Child(string path)
         {
            // A read-only key never creates missing children, so the lookup can only find existing
            // ones.
            return Child(path, !ReadOnly);
         }


         /// <summary>
         /// Recherche un objet enfant correspondant au chemin choisi
         /// </summary>
         /// <param name="path">chemin pour l'objet</param>
         /// <param name="canCreate">cet objet ne peut pas se créer</param>
         /// <returns>l'objet correspondant</returns>
         public virtual
            TItem Child(string path, bool canCreate)
         {
            // Every child goes through the container's loader, so all nodes of one tree share a
            // single wrapping rule.
            return LoadKey(Key.Child(path, canCreate));
         }


         /// <summary>
         /// Détermine qu'un enfant existe correspondant au chemin choisi
         /// </summary>
         /// <param name="path">chemin à rechercher</param>
         /// <returns>l'enfant existe</returns>
         public virtual bool ChildExists(string path)
         {
            return Key.ChildExists(path);
         }

         /// <summary>
         /// Essaie d'obtenir un objet enfant correspondant au chemin choisi
         /// </summary>
         /// <param name="path">chemin de l'objet</param>
         /// <param name="result">retour de la méthode</param>
         /// <returns>l'objet a été trouvé</returns>
         public virtual bool TryGetChild(string path, out TItem result)
         {
            IEntry retval;
            // Unlike Child, this never creates the entry; on a miss result is null, which is why
            // TItem is constrained to class.
            if (Key.TryGetChild(path, out retval))
            {
               result = LoadKey(retval);
               return true;
            }
            else
            {
               result = null;
               return false;
            }
         }

         /// <summary>
         /// Charge un objet correspondant à la cle de base de données donnée
         /// </summary>
         /// <param name="key">cle a charger</param>
         /// <returns> un objet encapsulant la clé</returns>
         protected virtual
            TItem LoadKey(IEntry key)
         {
            return Container._LoadObject(key);
         }


         /// <summary>
         /// Obtient les enfants de cet objet
         /// </summary>
         public virtual IEnumerable<TItem> Children
         {
            get
            {
               // Lazy: each child is wrapped only when the enumerator reaches it, and key changes
               // during iteration are seen.
               foreach (var item in Key.GetChildren())
               {
                  yield return LoadKey(item);
               }
            }
         }

         /// <summary>
         /// Obtient les noms des enfants immédiats de ce dossier
         /// </summary>
         public virtual IEnumerable<string> ChildNames
         {
            get
            {
               return Key.GetChildNames();
            }
         }
      }
      /// <summary>
      /// Racine de l'arbre
      /// </summary>
      public virtual
         TItem Root
      {
         get; protected set;
      } 




      /// <summary>
      /// Called from the base constructor, before the derived constructor body runs, so overrides
      /// must not rely on derived fields.
      /// </summary>
      protected abstract TItem LoadObject(IEntry key);

      protected virtual IEntry RootKey
      {
         get; set;
      }

      /// <summary>
      /// Instancie un nouvel objet
      /// </summary>
      /// <param name="key">cle à encapsuler</param>
      public TreeObject(IEntry key)
         : base(key)
      {
         // The tree lives under the "tree" child of the object's key, not directly on the key.
         RootKey = Key.Child("tree");
         // Runs LoadObject while the subclass is still being built.
         Root = LoadObject(RootKey);
      }

      internal bool _IsRootKey(IEntry key)
      {
         // Equality on IEntry decides root identity; CanDelete and LoadObject both depend on it.
         return RootKey.Equals(key);
      }

      internal TItem _LoadObject(IEntry key)
      {
         return LoadObject(key);
      }

   }
}
