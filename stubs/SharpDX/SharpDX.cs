// Stand-in for SharpDX (DXGI output duplication and Direct3D 11), which needs Windows' dxgi.dll
// and d3d11.dll. It holds only the types and members that Imaging.GetImageDesktop uses, and takes
// each frame from the X11 screen with Graphics.CopyFromScreen, as B8G8R8A8 with alpha 255.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SharpDX
{
    public struct Result
    {
        public static readonly Result Ok = new Result(0);
        /// <summary>DXGI_ERROR_WAIT_TIMEOUT: no frame came in time.</summary>
        public static readonly Result WaitTimeout = new Result(unchecked((int)0x887A0027));

        public int Code { get; }

        public Result(int code) { Code = code; }

        public static bool operator ==(Result left, Result right) => left.Code == right.Code;
        public static bool operator !=(Result left, Result right) => left.Code != right.Code;
        public override bool Equals(object obj) => obj is Result other && other.Code == Code;
        public override int GetHashCode() => Code;
    }

    public class SharpDXException : Exception
    {
        public SharpDXException(string message) : base(message) { }
    }

    public struct DataBox
    {
        public IntPtr DataPointer;
        public int RowPitch;
    }

    public static class Utilities
    {
        public static void CopyMemory(IntPtr dest, IntPtr src, int sizeInBytesToCopy)
        {
            var buffer = new byte[sizeInBytesToCopy];
            Marshal.Copy(src, buffer, 0, sizeInBytesToCopy);
            Marshal.Copy(buffer, 0, dest, sizeInBytesToCopy);
        }
    }

    public struct RawRectangle
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Base of the objects that can be asked for another of their interfaces.
    /// </summary>
    public class ComObject : IDisposable
    {
        public virtual T QueryInterface<T>() where T : ComObject
        {
            if (this is T same) return same;
            throw new SharpDXException("No such interface: " + typeof(T).Name);
        }

        public virtual void Dispose() { }
    }
}

namespace SharpDX.DXGI
{
    public enum Format
    {
        B8G8R8A8_UNorm = 87
    }

    public struct SampleDescription
    {
        public int Count;
        public int Quality;
    }

    public struct OutputDescription
    {
        public RawRectangle DesktopBounds;
    }

    public struct OutputDuplicateFrameInformation
    {
        public long LastPresentTime;
    }

    public class Factory1 : ComObject
    {
        public Adapter1 GetAdapter1(int index)
        {
            if (index != 0) throw new SharpDXException("No adapter " + index);
            return new Adapter1();
        }
    }

    public class Adapter1 : ComObject
    {
        public Output GetOutput(int index)
        {
            if (index != 0) throw new SharpDXException("No output " + index);
            return new Output1();
        }
    }

    /// <summary>
    /// The X11 screen; its desktop bounds are the screen's size.
    /// </summary>
    public class Output : ComObject
    {
        public OutputDescription Description
        {
            get
            {
                var bounds = Screen.PrimaryScreen.Bounds;
                return new OutputDescription
                {
                    DesktopBounds = new RawRectangle { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom }
                };
            }
        }
    }

    public class Output1 : Output
    {
        public OutputDuplication DuplicateOutput(ComObject device)
        {
            return new OutputDuplication(Description.DesktopBounds);
        }
    }

    /// <summary>
    /// A frame of the desktop held as a 32-bit bitmap.
    /// </summary>
    public class Resource : ComObject
    {
        internal Bitmap Frame;

        public override T QueryInterface<T>()
        {
            if (typeof(T) == typeof(Direct3D11.Texture2D))
                return (T)(ComObject)new Direct3D11.Texture2D(Frame);
            return base.QueryInterface<T>();
        }

        public override void Dispose()
        {
            Frame?.Dispose();
        }
    }

    public class OutputDuplication : ComObject
    {
        private readonly RawRectangle bounds;
        private bool frameHeld;

        internal OutputDuplication(RawRectangle desktopBounds)
        {
            bounds = desktopBounds;
        }

        /// <summary>
        /// Takes the screen as it is now. A frame that is still held must be released first.
        /// </summary>
        public Result TryAcquireNextFrame(int timeoutInMilliseconds, out OutputDuplicateFrameInformation frameInfoRef, out Resource desktopResourceOut)
        {
            frameInfoRef = new OutputDuplicateFrameInformation { LastPresentTime = DateTime.Now.Ticks };
            desktopResourceOut = null;
            // DXGI waits up to the timeout for a new frame and answers DXGI_ERROR_INVALID_CALL
            // while the last frame is still held. This stub ignores the timeout, copies the screen
            // at once and gives WaitTimeout for a held frame.
            if (frameHeld) return Result.WaitTimeout;
            var frame = new Bitmap(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(frame))
                g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, frame.Size);
            frameHeld = true;
            desktopResourceOut = new Resource { Frame = frame };
            return Result.Ok;
        }

        public void ReleaseFrame()
        {
            frameHeld = false;
        }
    }
}

namespace SharpDX.Direct3D11
{
    public enum CpuAccessFlags { Read = 0x20000 }

    public enum BindFlags { None = 0 }

    public enum ResourceOptionFlags { None = 0 }

    public enum ResourceUsage { Staging = 3 }

    public enum MapMode { Read = 1 }

    public enum MapFlags { None = 0 }

    public struct Texture2DDescription
    {
        public int Width;
        public int Height;
        public int MipLevels;
        public int ArraySize;
        public DXGI.Format Format;
        public DXGI.SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public class Device : ComObject
    {
        /// <summary>
        /// The adapter is ignored here and no device is created; only the immediate context exists.
        /// </summary>
        public Device(DXGI.Adapter1 adapter)
        {
            ImmediateContext = new DeviceContext();
        }

        public DeviceContext ImmediateContext { get; }
    }

    /// <summary>
    /// A texture of B8G8R8A8 pixels in unmanaged memory, rows of Width * 4 bytes.
    /// </summary>
    public class Texture2D : ComObject
    {
        internal readonly int Width, Height;
        internal IntPtr Data;

        public Texture2D(Device device, Texture2DDescription description)
        {
            Width = description.Width;
            Height = description.Height;
            Data = Marshal.AllocHGlobal(Width * Height * 4);
        }

        /// <summary>
        /// A texture over a copy of the frame's pixels, made opaque.
        /// </summary>
        internal Texture2D(Bitmap frame)
        {
            Width = frame.Width;
            Height = frame.Height;
            var pixels = new byte[Width * Height * 4];
            var data = frame.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * Width * 4, Width * 4);
            frame.UnlockBits(data);
            for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            Data = Marshal.AllocHGlobal(pixels.Length);
            Marshal.Copy(pixels, 0, Data, pixels.Length);
        }

        public override void Dispose()
        {
            if (Data != IntPtr.Zero) Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
        }
    }

    public class DeviceContext
    {
        public void CopyResource(Texture2D source, Texture2D destination)
        {
            // Copies the overlapping rows and columns of textures of any size, whereas Direct3D's
            // CopyResource needs identical dimensions and formats.
            int rows = Math.Min(source.Height, destination.Height);
            int rowBytes = Math.Min(source.Width, destination.Width) * 4;
            for (int y = 0; y < rows; y++)
                Utilities.CopyMemory(destination.Data + y * destination.Width * 4, source.Data + y * source.Width * 4, rowBytes);
        }

        public DataBox MapSubresource(Texture2D resource, int subresource, MapMode mode, MapFlags flags)
        {
            // Subresource, mode and flags are ignored, and RowPitch is always Width * 4. Real
            // Direct3D may pad rows, so its RowPitch can exceed Width * 4.
            return new DataBox { DataPointer = resource.Data, RowPitch = resource.Width * 4 };
        }

        /// <summary>
        /// Does nothing here, so the pointer from MapSubresource stays readable, unlike Direct3D,
        /// where it is invalid after unmapping.
        /// </summary>
        public void UnmapSubresource(Texture2D resource, int subresource) { }
    }
}
