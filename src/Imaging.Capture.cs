using System;
using System.Drawing;
using System.Drawing.Imaging;
using Size = System.Drawing.Size;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.DXGI.Resource;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using SharpDX;
using System.Threading;

namespace psClick
{
    /// <summary>
    /// Содержит методы статической обработки изображений
    /// </summary>
    public partial class Imaging
    {
        /// <summary>
        /// Возвращает изображение определенного окна
        /// </summary>
        /// 
        /// <param name="hWnd">Указатель окна</param>
        /// <param name="pixelFormat">Формат фиксели для возвращаемого изображения. 
        /// Стандартное значение Format24bppRgb</param>
        /// 
        /// <returns>Изображение окна, если не удалось то null</returns>
        public static Bitmap GetImage(IntPtr hWnd,
            PixelFormat pixelFormat = PixelFormat.Format24bppRgb)
        {
            IntPtr rectHandle = User32.GetDC(hWnd);
            if (rectHandle == IntPtr.Zero) return null;

            Bitmap screenshot;
            using (Graphics g = Graphics.FromHdc(rectHandle))
            {
                screenshot = new Bitmap((int)g.VisibleClipBounds.Width,
                    (int)g.VisibleClipBounds.Height, pixelFormat);
            }

            using (Graphics dest = Graphics.FromImage(screenshot))
            {
                IntPtr hdest = dest.GetHdc();
                User32.PrintWindow(hWnd, hdest, 3);


                dest.ReleaseHdc(hdest);
                User32.ReleaseDC(hWnd, rectHandle);
            }
            return screenshot;
        }



        /// <summary>
        /// Возвращает изображение рабочего стола первого выхода первого адаптера
        /// </summary>
        /// 
        /// <returns>Изображение рабочего стола, пустое изображение если кадр не получен</returns>
        public static Bitmap GetImageDesktop()
        {
            // Составляем интерфейс с DXGI
            using var factory = new Factory1();
            // Only adapter 0 and output 0 are used, so other monitors are never captured.
            using Adapter1 adapter = factory.GetAdapter1(0);
            using Device device = new Device(adapter);// Получаем устройство графического рендеринга
            using Output output = adapter.GetOutput(0);// Получаем выход
            using var output1 = output.QueryInterface<Output1>();
            // Получаем координаты экрана
            int width = output.Description.DesktopBounds.Right;
            int height = output.Description.DesktopBounds.Bottom;
            // Задаем новую область для получения (для копирования)
            var textureDesc = new Texture2DDescription()
            {
                CpuAccessFlags = CpuAccessFlags.Read, // Будет читаться
                BindFlags = BindFlags.None,// Не привязан к конвейеру
                Format = Format.B8G8R8A8_UNorm,// Формат пикселя
                Width = width,// Ширина экрана
                Height = height,// Высота экрана
                OptionFlags = ResourceOptionFlags.None,// Уникальные свойства
                MipLevels = 1,// Только одна миниатюрная версия текстуры
                ArraySize = 1,// Одна текстура в массиве текстур
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Staging // Копирование данных для чтения процессором
            };
            // Создаем объект класса Texture2D для получения области
            Texture2D screenTexture = new Texture2D(device, textureDesc);
            // Дублируем данные
            OutputDuplication duplicatedOutput = output1.DuplicateOutput(device);
            // Ждем 20 миллисекунд
            Thread.Sleep(20);
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Resource desktopResource = null;
            try
            {
                Result resr = duplicatedOutput.TryAcquireNextFrame(10,
                    out OutputDuplicateFrameInformation frameInfo,
                    out desktopResource);
                // On timeout or failure an empty transparent bitmap is returned instead of null.
                // The device, output and factory objects are disposed on leaving the method.
                if (resr != Result.Ok)
                {
                    // Возвращаем пустой bitmap
                    screenTexture.Dispose();
                    duplicatedOutput.Dispose();
                    return bitmap;
                }
                // Копируем ресурс в screenTexture
                using (var tempTexture = desktopResource.QueryInterface<Texture2D>())
                {
                    device.ImmediateContext.CopyResource(tempTexture, screenTexture);
                }
                // Забираем данные в доступную память
                DataBox mappedResource = device.ImmediateContext.MapSubresource
                    (screenTexture, 0, MapMode.Read, MapFlags.None);
                // Область Bitmap
                var boundsRect = new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size);

                // Копируем данные в Bitmap, предварительно поставим на блокировку
                BitmapData mapDest = bitmap.LockBits(boundsRect, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                IntPtr sourcePtr = mappedResource.DataPointer;
                IntPtr destPtr = mapDest.Scan0;
                // Копируем данные (32 бита на пиксель)
                // row by row, since a row of the texture (RowPitch) may be wider than width * 4.
                for (int y = 0; y < height; y++)
                    Utilities.CopyMemory(destPtr + y * mapDest.Stride, sourcePtr + y * mappedResource.RowPitch, width * 4);
                bitmap.UnlockBits(mapDest);
                // Освобождеам память ресурса
                device.ImmediateContext.UnmapSubresource(screenTexture, 0);
                // Release the last frame for get next
                duplicatedOutput.ReleaseFrame();
            }
            catch (SharpDXException ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            finally
            {
                desktopResource?.Dispose();
            }
            screenTexture.Dispose();
            duplicatedOutput.Dispose();
            return bitmap;
        }
    }
}
