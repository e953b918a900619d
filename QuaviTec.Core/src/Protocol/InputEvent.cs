/*
 * Packs one mouse or keyboard event into a fixed 12-byte big-endian record and back. The factory
 * methods fill only the fields their kind uses and leave the rest at default. Every event
 * therefore shares one layout: kind at 0, X at 1, Y at 3, button at 5, down flag at 6, signed
 * wheel at 7, a zero byte at 9 and key code at 10.
 */
using System.Buffers.Binary;

namespace QuaviTec.Core.Protocol;

/// <summary>
/// 입력 이벤트 — 항상 12바이트 고정(빅엔디언).
/// </summary>
public readonly record struct InputEvent(
    InputKind Kind,
    ushort X,
    ushort Y,
    MouseButtonId Button,
    bool Down,
    short Wheel,           // 휠 이동량(부호로 방향)
    ushort KeyCode)        // 키 코드
{
    public const int Size = 12;

    public static InputEvent Move(ushort x, ushort y)
        => new(InputKind.MouseMove, x, y, default, default, default, default);

    public static InputEvent MouseButton(MouseButtonId button, bool down, ushort x, ushort y)
        => new(InputKind.MouseButton, x, y, button, down, default, default);

    public static InputEvent Scroll(short delta, ushort x, ushort y)
        => new(InputKind.MouseWheel, x, y, default, default, delta, default);

    public static InputEvent Key(ushort keyCode, bool down)
        => new(InputKind.Key, default, default, default, down, default, keyCode);

    public byte[] Encode()
    {
        var b = new byte[Size];
        b[0] = (byte)Kind;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), X);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(3), Y);
        b[5] = (byte)Button;
        b[6] = Down ? (byte)1 : (byte)0;
        // Wheel is written signed, so a delta of -120 becomes FF 88 and decodes back to -120.
        BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(7), Wheel);
        b[9] = 0; // 예약(정렬)
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(10), KeyCode);
        return b;
    }

    /// <summary>
    /// Reads up to byte 11, so input shorter than Size throws. Byte 9 is ignored, and any nonzero
    /// byte 6 counts as down.
    /// </summary>
    public static InputEvent Decode(ReadOnlySpan<byte> b)
    {
        var kind = (InputKind)b[0];
        var x = BinaryPrimitives.ReadUInt16BigEndian(b[1..]);
        var y = BinaryPrimitives.ReadUInt16BigEndian(b[3..]);
        var button = (MouseButtonId)b[5];
        var down = b[6] != 0;
        var wheel = BinaryPrimitives.ReadInt16BigEndian(b[7..]);
        var keyCode = BinaryPrimitives.ReadUInt16BigEndian(b[10..]);
        return new InputEvent(kind, x, y, button, down, wheel, keyCode);
    }
}
