namespace Rem
{
    using System;
    using System.Collections;

    /// <summary>
    /// Wymienny reprezentuje kolekcję rekordów odczytanych urządzeniem
    /// </summary>
    public class RecordCollection : CollectionBase
    {
        /// <summary>
        /// Konfiguracja rekordów
        /// </summary>
        private Configuration configuration;

        /// <summary>
        /// Pobiera konfigurację rekordów
        /// </summary>
        public Configuration Configuration
        {
            // All records in the collection are read with this one configuration, which sets their
            // layout and record length.
            get
            {
                return this.configuration;
            }
            // The setter is internal, so only this library can swap the configuration of an
            // existing collection.
            internal set
            {
                this.configuration = value;
            }
        }

        /// <summary>
        /// Konstruktor domyśny
        /// </summary>
        public RecordCollection(Configuration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Konstruktor domyśny
        /// </summary>
        public RecordCollection(Configuration configuration, int capacity) : base(capacity)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Dodaje rekord do kokcji
        /// </summary>
        /// <param name="item">Rekord do dodania</param>
        public void Add(Record item)
        {
            // Only Record instances go in through this method. Items added through the IList
            // interface are not type-checked, so the indexer cast below can throw.
            this.List.Add(item);
        }

        /// <summary>
        /// Pobiera rekord z kokcji
        /// </summary>
        /// <param name="index">Index rekordu w kolekcji</param>
        /// <returns>Rekord</returns>
        public Record this[int index]
        {
            // The cast fails with InvalidCastException if a non-Record item was stored in the
            // list.
            get { return (Record)this.List[index]; }
            set { this.List[index] = value; }
        }
    }
}
