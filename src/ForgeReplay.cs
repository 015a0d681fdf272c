/*
 * Defines immutable value records for shown effects, sounds and pose tracks; a pose track id
 * converts into a state key.
 */
using ForgeCore;

namespace ForgeReplay
{
    internal readonly record struct ShownFxRecord(byte Kind, int Name, ulong Key, float Ax, float Ay, float Az, float Bx, float By, float Bz, float Size, uint Colour, bool Head, float Seconds, float Fade);

    internal readonly record struct ShownSoundRecord(int Name, byte Place, bool Self, float X, float Y, float Z, int Variant, float Pitch, float Gain, ulong Loop);

    internal readonly record struct PoseTrackId(byte Anchor, int Id, int Track)
    {
        /// <summary>
        /// Id is cast to uint, so a negative Id such as -1 becomes 4294967295.
        /// </summary>
        internal StateKey State => new(EventKind.ShownPose, (uint)Id, Track, Anchor);
    }
}
