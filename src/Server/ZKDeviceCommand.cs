/*
 * Holds one queued device command with its id and renders it as the text the device receives, in a
 * format chosen by the command type in the device options.
 */
namespace LanleTor.Server
{
    class ZKDeviceCommand
    {
        internal int ID { get; set; }

        internal string Command { get; set; }

        internal ZKDeviceCommand()
        {            
            this.Command = string.Empty;
        }

        internal ZKDeviceCommand(int id, string command)
        {
            this.ID = id;
            this.Command = command;
        }

        /// <summary>
        /// Example: ID 7 and command 'X' give 'C:7:X' for NoPrefix; otherwise the same text follows
        /// a header carrying the type number, the serial number, priority 0 and CmdID 7.
        /// </summary>
        internal string ToZKCommand(ZKDeviceOptions options)
        {
            if(options.CommandType == ZKDeviceCommandType.NoPrefix)
            {
                return string.Format("C:{0}:{1}", this.ID, this.Command);
            }
            else // push
            {
                return string.Format("DataType={0},SN={1},Priority={2},CmdID={3},CmdDesc=C:{4}:{5}", (int)options.CommandType, options.SerialNumber, 0, this.ID, this.ID, this.Command);
            }
        }
    }
}
