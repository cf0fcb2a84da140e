/*
 * Draws the last known hardware cursor shape into a captured BGRA frame and decides when a frame
 * is worth sending. Blit maps the pointer position and shape size from native desktop pixels to
 * the frame's size, then hands the scaled rectangle to a monochrome or colour routine chosen by
 * shape type; both sample nearest-neighbour and skip pixels outside the frame. MapFrameToNative
 * maps frame coordinates back to native ones.
 */
namespace NorriNia.DesktopHost.Capture;

/// <summary>DXGI 하드웨어 커서 캐시 + 프레임 합성.</summary>
internal static class DxgiCursorOverlay
{
    /// <summary>
    /// Shape type codes compared against CachedPointerShape.Type; Blit draws nothing for any other
    /// value.
    /// </summary>
    public const int ShapeTypeMonochrome = 1;
    public const int ShapeTypeColor = 2;
    public const int ShapeTypeMaskedColor = 4;

    /// <summary>
    /// A frame is sent when new desktop frames arrived, or when only the pointer changed and a
    /// cached desktop exists to redraw it on; (0, true, true) emits, (0, false, true) does not.
    /// </summary>
    public static bool ShouldEmitFrame(int accumulatedFrames, bool hasCachedDesktop, bool pointerUpdated)
        => accumulatedFrames > 0 || (pointerUpdated && hasCachedDesktop);

    public static void Blit(
        byte[] destBgra,
        int destW,
        int destH,
        int nativeW,
        int nativeH,
        int pointerX,
        int pointerY,
        bool visible,
        in CachedPointerShape shape)
    {
        if (!visible || destW < 2 || destH < 2 || nativeW < 1 || nativeH < 1)
            return;

        int shapeH = EffectiveShapeHeight(shape.Type, shape.Height);
        if (shape.Width < 1 || shapeH < 1 || shape.Buffer.Length < 1)
            return;

        // The hot spot is subtracted so the shape's top-left lands at the pointer minus hot spot,
        // then scaled: native 1920 to frame 960 with pointer 100 and hot spot 5 gives drawX
        // floor(95*960/1920)=47, and a 32-pixel-wide shape draws 16 wide.
        int hotX = pointerX - shape.HotSpotX;
        int hotY = pointerY - shape.HotSpotY;
        int drawX = ScaleCoord(hotX, nativeW, destW);
        int drawY = ScaleCoord(hotY, nativeH, destH);
        int drawW = Math.Max(1, ScaleExtent(shape.Width, nativeW, destW));
        int drawH = Math.Max(1, ScaleExtent(shapeH, nativeH, destH));

        switch (shape.Type)
        {
            case ShapeTypeMonochrome:
                BlitMonochrome(destBgra, destW, destH, drawX, drawY, drawW, drawH, in shape, shapeH);
                break;
            case ShapeTypeColor:
                BlitColor(destBgra, destW, destH, drawX, drawY, drawW, drawH, in shape, shapeH, xorMode: false);
                break;
            case ShapeTypeMaskedColor:
                BlitColor(destBgra, destW, destH, drawX, drawY, drawW, drawH, in shape, shapeH, xorMode: true);
                break;
        }
    }

    /// <summary>
    /// Monochrome shapes stack an AND mask above an XOR mask in one buffer, so the drawn height is
    /// half the reported height, 64 giving 32; negative heights become 0.
    /// </summary>
    public static int EffectiveShapeHeight(int type, int reportedHeight)
    {
        if (type == ShapeTypeMonochrome)
            return Math.Max(0, reportedHeight / 2);
        return Math.Max(0, reportedHeight);
    }

    public static (int NativeX, int NativeY) MapFrameToNative(
        int frameX,
        int frameY,
        int frameW,
        int frameH,
        int nativeW,
        int nativeH)
    {
        // Degenerate sizes map to the origin, and results are clamped into 0..native-1 so a
        // position just past the frame edge still names a valid native pixel.
        if (frameW < 1 || frameH < 1 || nativeW < 1 || nativeH < 1)
            return (0, 0);

        int nx = ScaleCoord(frameX, frameW, nativeW);
        int ny = ScaleCoord(frameY, frameH, nativeH);
        if (nx < 0) nx = 0;
        else if (nx >= nativeW) nx = nativeW - 1;
        if (ny < 0) ny = 0;
        else if (ny >= nativeH) ny = nativeH - 1;
        return (nx, ny);
    }

    /// <summary>
    /// Floor rather than truncation keeps negative positions moving left: -1 at half scale is -0.5,
    /// which floors to -1 instead of truncating to 0.
    /// </summary>
    public static int ScaleCoord(int value, int srcExtent, int destExtent)
        => (int)Math.Floor((double)value * destExtent / srcExtent);

    /// <summary>
    /// Sizes round to nearest, with midpoints going to even as Math.Round does by default, whereas
    /// positions are floored.
    /// </summary>
    private static int ScaleExtent(int nativeSize, int nativeExtent, int destExtent)
        => (int)Math.Round((double)nativeSize * destExtent / nativeExtent);

    private static void BlitColor(
        byte[] dest,
        int destW,
        int destH,
        int drawX,
        int drawY,
        int drawW,
        int drawH,
        in CachedPointerShape shape,
        int shapeH,
        bool xorMode)
    {
        for (int dy = 0; dy < drawH; dy++)
        {
            // Destination row dy samples shape row dy*shapeH/drawH, so with shapeH 32 and drawH 16
            // every second shape row is read.
            int sy = dy * shapeH / drawH;
            int py = drawY + dy;
            // The unsigned cast rejects negative and too-large coordinates in one comparison,
            // clipping a cursor that hangs off any edge.
            if ((uint)py >= (uint)destH) continue;
            for (int dx = 0; dx < drawW; dx++)
            {
                int sx = dx * shape.Width / drawW;
                int px = drawX + dx;
                if ((uint)px >= (uint)destW) continue;

                int srcIdx = sy * shape.Pitch + sx * 4;
                // If the buffer is too short for the declared pitch and width, the pixel is
                // skipped rather than read past the end.
                if (srcIdx + 3 >= shape.Buffer.Length) continue;

                byte pb = shape.Buffer[srcIdx];
                byte pg = shape.Buffer[srcIdx + 1];
                byte pr = shape.Buffer[srcIdx + 2];
                byte pa = shape.Buffer[srcIdx + 3];

                int dstIdx = (py * destW + px) * 4;
                if (xorMode)
                {
                    // In masked-colour mode, a mask (alpha) of 0xFF means XOR the colour onto the
                    // screen, and a mask of 0 means replace the pixel outright.
                    if (pa != 0)
                    {
                        dest[dstIdx] ^= pb;
                        dest[dstIdx + 1] ^= pg;
                        dest[dstIdx + 2] ^= pr;
                    }
                    else
                    {
                        dest[dstIdx] = pb;
                        dest[dstIdx + 1] = pg;
                        dest[dstIdx + 2] = pr;
                        dest[dstIdx + 3] = 255;
                    }
                }
                else if (pa != 0)
                {
                    if (pa == 255)
                    {
                        dest[dstIdx] = pb;
                        dest[dstIdx + 1] = pg;
                        dest[dstIdx + 2] = pr;
                        dest[dstIdx + 3] = 255;
                    }
                    else
                    {
                        // Partial alpha blends over the frame: alpha 128 with shape blue 200 over
                        // frame blue 100 gives (200*128+100*127)/255 = 150.
                        int inv = 255 - pa;
                        dest[dstIdx] = (byte)((pb * pa + dest[dstIdx] * inv) / 255);
                        dest[dstIdx + 1] = (byte)((pg * pa + dest[dstIdx + 1] * inv) / 255);
                        dest[dstIdx + 2] = (byte)((pr * pa + dest[dstIdx + 2] * inv) / 255);
                        dest[dstIdx + 3] = 255;
                    }
                }
            }
        }
    }

    private static void BlitMonochrome(
        byte[] dest,
        int destW,
        int destH,
        int drawX,
        int drawY,
        int drawW,
        int drawH,
        in CachedPointerShape shape,
        int shapeH)
    {
        int srcMaskH = shapeH;
        for (int dy = 0; dy < drawH; dy++)
        {
            int sy = dy * shapeH / drawH;
            int py = drawY + dy;
            if ((uint)py >= (uint)destH) continue;
            for (int dx = 0; dx < drawW; dx++)
            {
                int sx = dx * shape.Width / drawW;
                int px = drawX + dx;
                if ((uint)px >= (uint)destW) continue;

                bool andBit = ReadMonochromeBit(shape.Buffer, shape.Pitch, sx, sy);
                // The XOR mask starts shapeH rows below the AND mask in the same buffer.
                bool xorBit = ReadMonochromeBit(shape.Buffer, shape.Pitch, sx, sy + srcMaskH);

                int dstIdx = (py * destW + px) * 4;
                // Per pixel, AND 1 with XOR 0 leaves the frame, AND 0 with XOR 0 paints black, AND
                // 0 with XOR 1 paints white, and AND 1 with XOR 1 inverts it.
                if (!andBit)
                {
                    dest[dstIdx] = dest[dstIdx + 1] = dest[dstIdx + 2] = 0;
                }

                if (xorBit)
                {
                    dest[dstIdx] ^= 0xFF;
                    dest[dstIdx + 1] ^= 0xFF;
                    dest[dstIdx + 2] ^= 0xFF;
                }

                dest[dstIdx + 3] = 255;
            }
        }
    }

    private static bool ReadMonochromeBit(byte[] buffer, int pitch, int x, int y)
    {
        // Bits are read most significant first, so x 10 reads byte 1 with mask 0x20; an index
        // outside the buffer reads as 1.
        int byteIdx = y * pitch + (x >> 3);
        if ((uint)byteIdx >= (uint)buffer.Length) return true;
        byte mask = (byte)(0x80 >> (x & 7));
        return (buffer[byteIdx] & mask) != 0;
    }
}

/// <summary>최근 알려진 포인터 모양.</summary>
internal readonly struct CachedPointerShape
{
    public CachedPointerShape(
        int type,
        int width,
        int height,
        int pitch,
        int hotSpotX,
        int hotSpotY,
        byte[] buffer)
    {
        Type = type;
        Width = width;
        Height = height;
        Pitch = pitch;
        HotSpotX = hotSpotX;
        HotSpotY = hotSpotY;
        Buffer = buffer;
    }

    public int Type { get; }
    public int Width { get; }
    public int Height { get; }
    public int Pitch { get; }
    public int HotSpotX { get; }
    public int HotSpotY { get; }
    public byte[] Buffer { get; }

    /// <summary>
    /// IsEmpty checks the reported Height, not the halved monochrome height that Blit draws with.
    /// </summary>
    public bool IsEmpty => Buffer.Length == 0 || Width < 1 || Height < 1;
}
