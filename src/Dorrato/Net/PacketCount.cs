/*
 * Tracks how many packets are outstanding against a fixed ceiling, so a sender can refuse new
 * packets until earlier ones are removed. AddPacket and RemovePacket change the count under a lock
 * on the instance, and Dispose only logs any count left over.
 */
using System;

using Dorrato.Util;
using Logger = Dorrato.Util.Logger;

namespace Dorrato.Net
{
    class PacketCount : IDisposable
    {
        private Int32 m_PacketCount;
        private Int32 m_MaxPackets;

        public PacketCount(Int32 maxPackets)
        {
            m_MaxPackets = maxPackets;
            m_PacketCount = 0;
        }

        /// <summary>
        /// With maxPackets 2 the first two calls return true and the third returns false until
        /// RemovePacket runs; a ceiling of zero or less refuses every packet.
        /// </summary>
        public bool AddPacket()
        {
            bool bResult = false;
            lock (this)
            {
                if (m_PacketCount < m_MaxPackets)
                {
                    m_PacketCount++;
                    bResult = true;
                }
                else
                {
                    Logger.Log.Info("Max outstanding Packets reached");
                }
            }
            return bResult;
        }

        public void RemovePacket()
        {
            lock (this)
            {
                // The count never drops below zero; an extra removal only logs.
                if (m_PacketCount > 0)
                {
                    m_PacketCount--;
                }
                else
                {
                    Logger.Log.Info("Packet count is messed up");
                }
            }
        }

        public Int32 Count()
        {
            return m_PacketCount;
        }

        public void Dispose()
        {
            // Nothing is released here; a nonzero count is only reported at debug level.
            if (m_PacketCount != 0)
            {
                Logger.Log.Debug("Packets left over: " + m_PacketCount.ToString());
            }
        }
    }
}
