// Stand-in for the framework core that loads the provider: drawing, event and input types as the
// provider's files use them.
using System.Drawing;
using SkiaSharp;
using Torlerel.Platform;

namespace Torlerel.Drawing
{
    // Draws on the current surface of the backend it was made for.
    public sealed class Graphics(ISupportGpuBackendForSkia target)
    {
        public SKCanvas? Canvas => target.GetSurface()?.Canvas;
    }

    public sealed class Image { }

    public readonly record struct CornerRadius(float Radius)
    {
        public static CornerRadius All(float radius) => new(radius);
    }
}

namespace Torlerel.Events
{
    using Torlerel.Drawing;

    public enum MouseButton { None, Left, Right, Middle }
    public enum KeyboardKey { None, Backspace, Tab, Enter }
    [Flags] public enum KeyMod { None = 0, Control = 1, Shift = 2, Alt = 4 }
    public enum PointerDeviceType { Touch, Mouse, Pen }
    public enum PointerUpdateKind { Pressed, Other, Released, LeftCanceled }

    public sealed record RenderEventArgs(Graphics Graphics);
    public sealed record KeyboardEventArgs(KeyboardKey Key, KeyMod Modifiers);
    public sealed record InputCharEventArgs(string Text);
    public sealed record MouseScrollWheelEventArgs(float DeltaX, float DeltaY, PointF Position);
    public sealed record ContentScaleChangedEventArgs(float Scale, int PhysicalWidth, int PhysicalHeight);
    public sealed record ChromeZoneChangedEventArgs;
    public sealed record DragDropEventArgs;

    public sealed record MouseEventArgs(float X, float Y, MouseButton Button, bool Control, bool Shift, bool Alt)
    {
        public bool IsSynthesized { get; init; }
    }

    public sealed record PointerInputData(PointerDeviceType DeviceType, PointerUpdateKind UpdateKind, int PointerId,
        float X, float Y, float Pressure, float RadiusX, float RadiusY, float RotationAngle,
        MouseButton Button, bool IsPrimary, bool Control, bool Shift, bool Alt, long Timestamp);

    public sealed record PointerPoint(int PointerId, PointerDeviceType DeviceType, float ClientX, float ClientY,
        MouseButton Button, float Pressure, float RadiusX, float RadiusY, float RotationAngle, bool IsPrimary, long Timestamp);

    // A pointer event as a control receives it.
    public sealed class PointerEventArgs(PointerInputData data)
    {
        public PointerDeviceType DeviceType => data.DeviceType;
        public PointerUpdateKind UpdateKind => data.UpdateKind;
        public int PointerId => data.PointerId;
        public PointF Position => new(data.X, data.Y);
        public float Pressure => data.Pressure;
        public float RadiusX => data.RadiusX;
        public float RadiusY => data.RadiusY;
        public float RotationAngle => data.RotationAngle;
        public MouseButton Button => data.Button;
        public bool IsPrimary => data.IsPrimary;
        public bool Control => data.Control;
        public bool Shift => data.Shift;
        public bool Alt => data.Alt;
        public long Timestamp => data.Timestamp;
    }
}
