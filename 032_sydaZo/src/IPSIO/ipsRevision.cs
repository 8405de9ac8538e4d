/*
 * Holds a revision as a tick count plus an id and converts it to and from a "ticks-id" tag. A
 * null, empty or dash-less tag gives the empty revision (ticks 0, id "0"), whose tag is "0".
 * Revisions sort by ticks, then by id.
 */
using System;

namespace sydaZo.IPSIO
{
    public struct ipsRevision : IComparable
    {
        public static readonly ipsRevision Empty = new ipsRevision((string)null);

        //----------------------------------------------------------------

        public Int64	Ticks;
        public string	Id;

        //----------------------------------------------------------------

        public bool IsEmpty { get { return Ticks == 0 && Id == "0"; } }
        public string Tag
        {
            get
            {
                if (IsEmpty)
                    return "0";
                return Ticks.ToString() + "-" + this.Id;
            }
        }
        public DateTime Date { get { return new DateTime(this.Ticks); } }
        public string SQLDate { get { return this.Date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF");	} }

        //----------------------------------------------------------------

        public ipsRevision(DateTime dateTime, string id)
        {
            Ticks = dateTime.Ticks;
            Id = id;
        }

        public ipsRevision(string tag)
        {
            Ticks = 0;
            Id = "0";
        	if (tag != null  &&  tag != "")
        	{
                int ix = tag.IndexOf('-');
        		// A leading dash is ignored. "637000-ab" gives Ticks 637000 and Id "ab". A failed
        		// parse leaves Ticks 0 but still sets Id.
        		if (ix > 0)
        		{
					Int64.TryParse(tag.Substring(0, ix), out Ticks);
        			Id = tag.Substring(ix+1);
        		}
        	}
        }

        //----------------------------------------------------------------

        public int CompareTo(object obj)
        {
            // Unboxing throws for null or non-ipsRevision arguments.
            ipsRevision other = (ipsRevision)obj;

            if (other.Ticks > Ticks)
                return -1;
            if (other.Ticks < Ticks)
                return 1;

            return Id.CompareTo(other.Id);
        }

        public override string ToString()
        {
            return String.Format("{0}//{1}",
                    Date.ToString("r"),
                    Id);
        }
    }
}
