/*
 * Declares plain data types: SyncData carries per-frame timing fields with a factory for a zeroed
 * instance, and PNAppID nests an integer enum of application identifiers.
 */
using System;
using System.Xml.Serialization;

namespace Dorrato.Net
{
    //for sync data purpose
    public class SyncData
    {
        public ulong frameID;
        public ulong timeStamp;
        public double duration;
        public Int32 frameRate;
        public Boolean reportNeeded;

        /// <summary>
        /// Each call returns a new instance, so callers can change it without affecting others.
        /// </summary>
        public static SyncData getNull()
        {
            SyncData sData = new SyncData();
            sData.frameID = 0;
            sData.timeStamp = 0;
            sData.duration = 0;
            sData.frameRate = 0;
            sData.reportNeeded = false;

            return sData;
        }
    }

    public class PNAppID
    {
        /// <summary>
        /// Only the first member has an explicit value; the others follow as 1 and 2.
        /// </summary>
        public enum AppID : int
        {
            AirCamID = 0,
            PrivateEyesID,
            AirCamLiteID
        }
    }
} //end of namespace
