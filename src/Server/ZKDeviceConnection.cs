/*
 * Tracks when a device last contacted the server and derives a connected flag from that time.
 */
using System;

namespace LanleTor.Server
{
    class ZKDeviceConnection
    {
        public DateTime LastDeviceRequest { get; private set; }

        public ZKDeviceConnection()
        {
            this.LastDeviceRequest = DateTime.Now;
        }

        /// <summary>
        /// True when the last contact is under 16 seconds old: 10 s gives true, 16 s gives false. A
        /// timestamp in the future, as after a clock change, is reset to now and reports false
        /// once.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                DateTime now = DateTime.Now;

                if(this.LastDeviceRequest > now)
                {
                    this.LastDeviceRequest = now;
                    return false;
                }
                else
                {
                    return (now - this.LastDeviceRequest).TotalSeconds < 16;
                }
            }
        }

        public void UpdateDateTime()
        {
            this.LastDeviceRequest = DateTime.Now;
        }
    }
}
