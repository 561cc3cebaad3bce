using System;

namespace App.Pipeline
{
    /// <summary>
    /// Text styles of BitmapImage.DrawText: Read is bold, Write italic and Execute underline.
    /// </summary>
    [Flags]
    internal enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4,
    }

    /// <summary>
    /// The licence state of BatchImagePro: Fast is unlicensed, Slow licensed.
    /// </summary>
    internal enum ResultCode
    {
        Fast = 0,
        Slow = 1,
    }

    /// <summary>
    /// The states of DrawText's markup parser.
    /// </summary>
    internal enum WorkState
    {
        Unset = 0,
        Pending = 1,
        Active = 2,
        Suspended = 3,
        Completed = 4,
        Archived = 5,
        Deleted = 6,
    }
}
