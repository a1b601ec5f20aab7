/*
 * Declares the byte-sized enums and the chest record shared by reports, the host state and the
 * world helpers. Enum values are written as single bytes into network packages, so their numbers
 * are part of the packet layout.
 */
using UnityEngine;

namespace CaptureTheFlag
{
    internal enum Side : byte
    {
        Red = 0,
        Blue = 1,
    }

    internal enum AdminOp : byte
    {
        Adjust = 1,
        Reset = 2,
        AddFlag = 3,
    }

    // Where a team chest stands.
    internal struct ChestRecord
    {
        public bool Exists;
        public Vector3 Pos;
        public Quaternion Rot;
    }

    // Reports a client sends to the host.
    internal enum ReportType : byte
    {
        Carried = 1,
        Ground = 2,
        InChest = 3,
        Lost = 4,
        NewGround = 5,
        Seen = 6,
        NewGroundOld = 7,
        NewCarried = 8,      // a Hildir item in a player's inventory that just got an id
    }
}
