/*
 * Holds two field-only records for discovered network services: one with name, type and port, and
 * a browse entry whose CompareTo tests equality only.
 */
using System;

namespace Dorrato.Net
{
    public class BonjourInfo
    {
        public String mName;
        public String mType;
        public int mPort;
    }

    public class BonjourBrowseEntry: IComparable
    {
        public UInt32 mIfIndex;
        public String mServiceName;
        public String mRegType;
        public String mDomain;

        #region IComparable Members

        /// <summary>
        /// Returns 0 when interface index, service name, type and domain all match and 1 otherwise,
        /// never negative; an argument of another type throws on the cast.
        /// </summary>
        public Int32 CompareTo(object obj)
        {
            BonjourBrowseEntry bEntry = (BonjourBrowseEntry)obj;

            int result = 0;

            if (this.mIfIndex != bEntry.mIfIndex || this.mServiceName != bEntry.mServiceName ||
                this.mRegType != bEntry.mRegType || this.mDomain != bEntry.mDomain)
            {
                result= 1;
            }

            return result;
        }

        #endregion
    }
} //end of namespace
