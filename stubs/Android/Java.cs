// Stand-in for the Java binding types of Mono.Android and the build-generated resource designer base,
// with only the members the provider and the launcher use.
using SkiaSharp;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public interface ICharSequence { }

    public sealed class String(string value) : Object, ICharSequence
    {
        public override string ToString() => value;
    }
}

namespace Java.IO
{
    public class File(string path) : Java.Lang.Object
    {
        public string AbsolutePath => Path.GetFullPath(path);
    }
}

namespace Javax.Microedition.Khronos.Opengles
{
    public interface IGL10 { }
}

namespace Javax.Microedition.Khronos.Egl
{
    public class EGLConfig : Java.Lang.Object { }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class Resource { }
}

namespace SkiaSharp.Views.Android
{
    public class SKPaintGLSurfaceEventArgs(SKSurface surface, GRBackendRenderTarget renderTarget) : EventArgs
    {
        public SKSurface Surface => surface;
        public GRBackendRenderTarget BackendRenderTarget => renderTarget;
    }
}
