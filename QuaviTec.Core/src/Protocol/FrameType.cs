/*
 * Byte-backed enums for the protocol's frame types, input kinds and mouse buttons; each starts at
 * 1, leaving 0 unnamed.
 */
namespace QuaviTec.Core.Protocol;

public enum FrameType : byte
{
    Control = 1,
    Video = 2,
    Audio = 3,
    FileChunk = 4,
    Input = 5,
    UpdateChunk = 6,
    VideoH264 = 7
}

public enum InputKind : byte
{
    MouseMove = 1,
    MouseButton = 2,
    MouseWheel = 3,
    Key = 4
}

public enum MouseButtonId : byte
{
    Left = 1,
    Right = 2,
    Middle = 3
}
