/*
 * Provides a CPU raster fallback for ISupportGpuBackendForSkia where no GPU context exists. With
 * no context or window surface, the render hooks are empty and GetGRContext and GetSurface return
 * null. Only CreateOffScreenSurface produces anything: a premultiplied RGBA_8888 sRGB raster
 * surface.
 */
using System;
using SkiaSharp;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// Android 专用内存离屏（CPU 软件渲染）后端。
/// 用于在无 GPU 上下文的场景中创建 CPU 离屏 SKSurface。
/// </summary>
internal sealed class MemoryOffScreenBackend : ISupportGpuBackendForSkia
{
    public string BackendName => "MemoryOffScreen";

    public bool SupportsMultiThreadedRendering => false;

    public bool IsSupported() => true;

    /// <summary>内存 CPU 离屏固定为 RGBA_8888 / sRGB。</summary>
    public SKColorType ColorType => SKColorType.Rgba8888;

    /// <summary>
    /// Each access creates a new sRGB color space object.
    /// </summary>
    public SKColorSpace ColorSpace => SKColorSpace.CreateSrgb();

    public GRSurfaceOrigin SurfaceOrigin => GRSurfaceOrigin.TopLeft;

    // CPU 内存离屏无渲染上下文生命周期

    public void BeforeRender()
    {
    }

    public void AfterRender()
    {
    }

    public GRContext? GetGRContext() => null;

    public SKSurface? GetSurface() => null;

    public SKSurface? CreateOffScreenSurface(int width, int height)
    {
        // Checks both dimensions, but the exception always reports width as the parameter.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "宽/高必须大于0");
        var imageInfo = new SKImageInfo(width, height, ColorType, SKAlphaType.Premul, ColorSpace);
        return SKSurface.Create(imageInfo);
    }

    public void OffScreenSurface_MakeCurrent() { }

    public void Dispose() { }
}
