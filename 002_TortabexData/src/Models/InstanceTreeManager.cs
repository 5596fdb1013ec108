namespace Tortabex.Data.Models
{
   using System;
   using System.Collections.Generic;
   using System.Linq;

   using Tortabex.Data.Kernel;


   /// <summary>
   /// Keys live in a shared in-memory database, while the T instances stay in a per-manager
   /// dictionary keyed by a Guid stored in each node.
   /// </summary>
   public class InstanceTreeManager<T> : Models.TreeObject<Models.InstanceTreeObject<T>>
   {
      /// <summary>
      /// Instance de base de données partagée pour le stockage d'objets opaques en mémoire uniquement.
      /// </summary>
      static TemporaryDatabase InstanceObjectsDatabase
      {
         get;
         set;
      }
      static InstanceTreeManager()
      {
         // One storage database per closed generic type, shared by every manager of that T.
         InstanceObjectsDatabase = new TemporaryDatabase();
      }

      /// <summary>
      /// Instances des objets générés dans l'arbre
      /// </summary>
      private Dictionary<Guid, T> Objects
      {
         get;
         set;
      }

      /// <summary>
      /// Instancie un nouvel arbre d'instances
      /// </summary>
      public InstanceTreeManager()
         : base(InstanceObjectsDatabase.GenerateInstanceKey())
      {
         Objects = new Dictionary<Guid, T>();
      }

      ~InstanceTreeManager()
      {
         // Ne pas supprimer cette instance de la mémoire de la base de données ici : Une question de timing..
      }

      /// <summary>
      /// Ferme le manager d'instance et purge les données temporaires associées
      /// </summary>
      public void Close()
      {
         if (Key != null)
         {
            // Checking Key first makes Close idempotent; a second call does nothing.
            Objects.Clear();
            if (!Key.ParentDatabase.Closed)
            {
               try
               {
                  // Removes this manager's whole key subtree from the shared storage.
                  Key.Delete();
               }
               catch (ObjectDisposedException)
               {
                  ;//La base de donnée stockage est probablement jetée. Si c'est le cas, la clé correspondant à cette instance est déjà supprimée. 
               }
            }
            Key = null;
            // After Close, calls that touch Objects or Key throw a null reference error.
            Objects = null;
         }
      }


      /// <summary>
      /// Charge une clé de base de donnée dans le type voulu
      /// </summary>
      /// <param name="key">clé à charger</param>
      /// <returns>un InstanceTreeObject correspondant à l'objet de la BDD</returns>
      protected override InstanceTreeObject<T> LoadObject(IEntry key)
      {
         // The root never gets an Id and is never entered in Objects, so it holds no value.
         if (key.Equals(RootKey))
         {
            return new InstanceTreeObject<T>(this, key, Guid.Empty, default(T));
         }
         // A node without a stored Guid is given a fresh one on first load, which writes to the
         // key.
         Guid Id = key.ValueField.getValue(Guid.Empty);
         if (Id == Guid.Empty)
         {
            do
            {
               // Loops until the Guid is unused in this manager, so no two nodes share an entry.
               Id = Guid.NewGuid();
            } while (Objects.ContainsKey(Id));

            // Registered with default(T) so that Objects[Id] below never misses.
            Objects[Id] = default(T);
            key.ValueField.setValue(Id);
         }
         // Objects[Id] throws if a node carries a Guid missing from Objects, for example after
         // ObjectInstanceDelete.
         return new InstanceTreeObject<T>(this, key, Id, Objects[Id]);

      }

      internal void ObjectInstanceDelete(Guid Id)
      {
         Objects.Remove(Id);
      }

      internal void UpdateValue(Guid Id, T value)
      {
         Objects[Id] = value;
      }


      /// <summary>
      /// Enregistre une instance sous un nom relatif à l'arborescence
      /// </summary>
      /// <param name="path">nom pour enregistrer l'instance</param>
      /// <param name="value">instance à enregistrer</param>
      public virtual void RegisterInstance(string path, T value)
      {
         // Creates the path if it is missing, because the root of this tree is writable.
         Root.Child(path).Value = value;

      }
      public virtual IEnumerable<T> AsEnumerable()
      {
         return All();
      }

      public virtual IEnumerable<KeyValuePair<string, T>> AsEnumerableWithPath()
      {
         // Breadth-first, so shallower paths come out before deeper ones; nodes without a
         // registered value are skipped but still walked.
         Queue<IEntry> remainingNodes = new Queue<IEntry>();
         remainingNodes.Enqueue(RootKey);
         while (remainingNodes.Count > 0)
         {
            T value;
            IEntry key = remainingNodes.Dequeue();
            // The root has no stored Guid, so it looks up Guid.Empty, which LoadObject never
            // inserts.
            if (Objects.TryGetValue(key.ValueField.getValue(Guid.Empty), out value))
               yield return new KeyValuePair<string, T>(key.FullPathFrom(RootKey, false), value);

            foreach (var item in key.GetChildren())
               remainingNodes.Enqueue(item);
         }
      }


      public virtual T[] All()
      {
         // A snapshot in dictionary order, without paths; later changes do not affect it.
         T[] retval = new T[Objects.Values.Count];
         Objects.Values.CopyTo(retval, 0);
         return retval;
      }

      public virtual KeyValuePair<string, T>[] AllWithPath()
      {
         List<KeyValuePair<string, T>> retval = new List<KeyValuePair<string, T>>();
         foreach (var item in AsEnumerableWithPath())
            retval.Add(item);
         return retval.ToArray();
      }



   }
}
