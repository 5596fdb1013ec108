namespace Tortabex.Data.Models {
   public class DeletableKeyObject : KeyObject {
      /// <summary>
      ///  Provoqué avant la suppression de l'objet.
      /// </summary>
      public event System.EventHandler OnBeforeDelete;
      /// <summary>
      /// Provoqué après la suppression de l'objet.
      /// </summary>
      public event System.EventHandler OnAfterDelete; 
      public DeletableKeyObject(IEntry key)
         : base(key) {
      }

      /// <summary>
      /// Deletion is allowed only on writable keys; subclasses may add more conditions.
      /// </summary>
      public virtual bool CanDelete {
         get {
            return !Key.ReadOnly;
         }
      }

      /// <summary>
      /// Supprime l'objet de la base de donnée
      /// </summary>
      public virtual void Delete() {
         // Checked before any event so that a refused deletion raises neither event.
         if (!CanDelete)
            throw new System.InvalidOperationException("L'objet ne peut pas être supprimé");

         if (OnBeforeDelete != null)
            OnBeforeDelete(this, System.EventArgs.Empty);

         // OnAfterDelete is raised only if Key.Delete returns without throwing.
         Key.Delete();

         if (OnAfterDelete != null)
            OnAfterDelete(this, System.EventArgs.Empty);
      }

      public virtual bool Deleted {
         get {
            // A null Key also counts as deleted, which covers keys cleared when their owner was
            // closed.
            return Key == null || Key.Deleted;
         }
      }
   }
}
