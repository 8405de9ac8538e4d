namespace GestionBase.ClassWrite
{
    /// <summary>
    /// Collection of selectors for one card type, split by type into gift selectors and article
    /// selectors.
    /// </summary>
    public class TSelecteurs : TClassWrites<TSelecteur>
    {
        public TSelecteurs() 
        {
        }

        /// <summary>
        /// Returns copies, so edits to the result do not touch this collection.
        /// </summary>
        public TSelecteurs CloneCadeaux()
        {
            TSelecteurs tempSelecs = new TSelecteurs();

            foreach (TSelecteur item in this)
            {
                if (item.Type == RepCommon.TypeSelecteur.Cadeau)
                    tempSelecs.Add((TSelecteur)item.Clone());
            }
            return tempSelecs;
        }
        public TSelecteurs CloneArticle()
        {
            TSelecteurs tempSelecs = new TSelecteurs();

            foreach (TSelecteur item in this)
            {
                if (item.Type != RepCommon.TypeSelecteur.Cadeau)
                    tempSelecs.Add((TSelecteur)item.Clone());
            }
            return tempSelecs;
        }

        /// <summary>
        /// Replaces the contents with both sources in order; items are added as they are, not
        /// cloned, so both collections share the same objects. Every item in the second source must
        /// be a TSelecteur or the cast throws.
        /// </summary>
        /// <summary>
        /// Remplace les sélecteurs par ceux de ClassWrites (carte à points : les seuls cadeaux).
        /// </summary>
        public void Implementation(TClassWrites ClassWrites)
        {
            Implementation(ClassWrites, new TSelecteurs());
        }

        public void Implementation(TClassWrites ClassWrites1, TClassWrites ClassWrites2)
        {
            Clear();

            foreach (TSelecteur item in ClassWrites1)
            {
                Add(item);
            }
            foreach (TClassWrite item in ClassWrites2)
            {
                Add((TSelecteur)item);
            }
        }

        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            RepGestionBase.Replication.Instructions tempInst = new RepGestionBase.Replication.Instructions();

            // Rows loaded at read time but no longer present get an explicit delete; without this,
            // removed selectors would remain in the table.
            if (_ListeNoInitial != null)
                foreach (TClassWrite item in _ListeNoInitial)
                {
                    if (RetClassWrite(item.No_Interne) == null)
                    {
                        RepGestionBase.Replication.InstructionDelete temptemp = new RepGestionBase.Replication.InstructionDelete(GetNameTable(), item.No_Interne);
                        tempInst.Add(temptemp);
                    }
                }

            foreach (TClassWrite item in this)
            {
                tempInst.Add(item.InstructionWrite());
            }
            return tempInst;
        }
    }
}
