using BelmeVo.Common;
using Microsoft.Win32.SafeHandles;
using System;

namespace BelmeVo.PlugIns
{
    /// <summary>
    /// Values step by two from 2 to 14.
    /// </summary>
    public enum CommandSize
    {
        Quick = 2,
        Byte = 4,
        CmdByte = 6,
        CmdWord = 8,
        CmdBlock = 10,
        CmdProto = 12,
        Registers = 14
    }

    /// <summary>
    /// Read is 0 and Write is 1.
    /// </summary>
    public enum CommandType
    {
        Read = 0,
        Write = 1
    }
}
