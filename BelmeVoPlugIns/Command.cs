using System;

namespace BelmeVo.PlugIns
{
    public struct Command
    {
        internal Pinvoke.Command Struct;

        /// <summary>
        ///     Empty command.
        /// </summary>
        public static Command Empty
        {
            // Channel -1 marks an empty command; real constructors store the channel cast to a
            // byte, so they never produce -1.
            get { return new Command(-1); }
        }

        /// <summary>
        ///     Empty command.
        /// </summary>
        public bool IsEmpty
        {
            get { return Struct.Channel == -1; }
        }


        // Empty constructor.
        private Command(int empty)
        {
            Struct.Channel  = empty;
            Struct.Register = empty;
            Struct.Size     = CommandSize.Quick;
            Struct.Type     = CommandType.Read;
            Struct.Length   = empty;
        }


        /// <summary>
        ///     Initializes a read command.
        /// </summary>
        /// <param name="channel">Channel to communicate over</param>
        /// <param name="size">Command format type</param>
        /// <param name="register">Register to read</param>
        public Command(int channel, CommandSize size, int register)
        {
            // Channel and register are cut down to their low byte, e.g. 0x1E7 becomes 0xE7.
            Struct.Channel  = unchecked ((byte)channel);
            Struct.Register = unchecked((byte)register);
            Struct.Size     = size;
            Struct.Type     = CommandType.Read;
            Struct.Length   = 0;
        }

        /// <summary>
        ///     Initializes a block read command.
        /// </summary>
        /// <param name="channel">Channel to communicate over</param>
        /// <param name="size">Command format type</param>
        /// <param name="register">Register to read</param>
        /// <param name="blockLength">Number of bytes to read</param>
        public Command(int channel, CommandSize size, int register, int blockLength)
        {
            Struct.Channel  = unchecked ((byte)channel);
            Struct.Register = unchecked((byte)register);
            Struct.Size     = size;
            Struct.Type     = CommandType.Read;
            Struct.Length   = blockLength;
        }

        /// <summary>
        ///     Initializes a byte write command.
        /// </summary>
        /// <param name="channel">Channel to communicate over</param>
        /// <param name="register">Register to write</param>
        /// <param name="data">Value to write</param>
        public unsafe Command(int channel, int register, byte data)
        {
            Struct.Channel  = unchecked ((byte)channel);
            Struct.Register = unchecked((byte)register);
            Struct.Size     = CommandSize.CmdByte;
            Struct.Type     = CommandType.Write;
            fixed (byte* dest = &Struct.Data[0])
            {
                *dest = data;
            }
            Struct.Length = 1;
        }

        /// <summary>
        ///     Initializes a word write command.
        /// </summary>
        /// <param name="channel">Channel to communicate over</param>
        /// <param name="register">Register to write</param>
        /// <param name="data">Value to write</param>
        public unsafe Command(int channel, int register, short data)
        {
            Struct.Channel  = unchecked ((byte)channel);
            Struct.Register = unchecked((byte)register);
            Struct.Size     = CommandSize.CmdWord;
            Struct.Type     = CommandType.Write;
            fixed (byte* dest = &Struct.Data[0])
            {
                *(short*)dest = data;
            }
            Struct.Length = 2;
        }

        /// <summary>
        ///     Initializes a block write command.
        /// </summary>
        /// <param name="channel">Channel to communicate over</param>
        /// <param name="register">Register to write</param>
        /// <param name="data">Data to write</param>
        public unsafe Command(int channel, int register, byte[] data)
        {
            Struct.Channel  = unchecked ((byte)channel);
            Struct.Register = unchecked((byte)register);
            Struct.Size     = CommandSize.CmdBlock;
            Struct.Type     = CommandType.Write;
            // The data is copied into the fixed 64-byte buffer.
            fixed (byte* dest = &Struct.Data[0], src = data)
            {
                Pinvoke.memcpy(dest, src, (uint)data.Length);
            }
            Struct.Length     = data.Length;
        }
    }
}
