using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace psClick
{
    /// <summary>
    /// Содержит методы статической обработки изображений
    /// </summary>
    public partial class Imaging
    {
        /// <summary>
        /// Возвращает цвет пикселя
        /// </summary>
        /// 
        /// <param name="x">Координата X цвета</param>
        /// <param name="y">Координата Y цвета</param>
        /// <param name="hWnd">Указатель окна</param>
        /// 
        /// <returns>Цвет указанного пикселя</returns>
        public static Color GetColor(int x, int y, IntPtr hWnd)
        {
            // The device context is held only for the single GetPixel read and released right
            // after, so no DC leaks per call.
            IntPtr hdc = User32.GetDC(hWnd);
            int c = Gdi32.GetPixel(hdc, x, y);
            User32.ReleaseDC(hWnd, hdc);
            // GetPixel returns a COLORREF laid out as 0x00BBGGRR; FromWin32 reorders it, so
            // 0x000000FF becomes pure red.
            return ColorTranslator.FromWin32(c);
        }



        /// <summary>
        /// Возвращает изображение определенного окна
        /// </summary>
        /// 
        /// <param name="hWnd">Указатель окна</param>
        /// 
        /// <returns>Изображение окна, если не удалось то null</returns>
        public static Bitmap GetImage(IntPtr hWnd)
        {
            IntPtr rectHandle = User32.GetDC(hWnd);
            if (rectHandle == IntPtr.Zero) return null;

            Bitmap screenshot;
            using (Graphics g = Graphics.FromHdc(rectHandle))
            {
                // The bitmap takes the size of the window DC's visible clip bounds, truncated to
                // whole pixels; the first Graphics is disposed before the DC is reused.
                screenshot = new Bitmap((int)g.VisibleClipBounds.Width, (int)g.VisibleClipBounds.Height);
            }
            using (Graphics dest = Graphics.FromImage(screenshot))
            {
                IntPtr hdest = dest.GetHdc();
                // PrintWindow draws the window into the bitmap's own HDC; its return value is not
                // checked, so a failed print still yields a bitmap of the right size.
                User32.PrintWindow(hWnd, hdest, 3);

                
                // The bitmap HDC must be released before the Graphics is disposed or the bitmap is
                // used again, otherwise GDI+ keeps it locked.
                dest.ReleaseHdc(hdest);
                // The window DC obtained at the start is released here, inside the using block,
                // after printing has finished.
                User32.ReleaseDC(hWnd, rectHandle);
            }
            return screenshot;
        }



        /// <summary>
        /// Усредняет массиву изображений один же размер
        /// </summary>
        /// 
        /// <param name="Images">Массив изображений</param>
        /// <param name="pixelFormat">Формат пикселя для возвращаемого изображения</param>
        /// 
        /// <returns>Возвращает получившиеся усреднённое изображение, если не удалось то null</returns>
        /// 
        /// <remarks>Для усреднения может использоваться large Object Heap.</remarks>
        public static Bitmap MergeImages(Bitmap[] Images, PixelFormat pixelFormat)
        {
            // Получаем базовую информацию
            int width = Images[0].Width;
            // Images must hold at least one bitmap; an empty array fails on Images[0] before any
            // size check runs.
            int height = Images[0].Height;
            int widthCount = Images.Length;
            // Проверяем, что все изображения имеют одинаковые размеры
            for (int i = 1; i < widthCount; i++)
            {
                // Every picture must match the first one's size exactly, because the sums below
                // index all of them with the same pixel offsets.
                if (Images[i].Width != width || Images[i].Height != height)
                {
                    Console.WriteLine("Изображения разных размеров");
                    return null;
                }
            }
            // Кевируем все картинки
            Bitmap[] cloneImages = new Bitmap[widthCount];
            Rectangle cloneImagesRect = new Rectangle(0, 0, width, height);
            // Cloning to Format32bppArgb gives every picture the same 4-byte B,G,R,A layout, so
            // one offset formula (r * 4) works for all inputs.
            for (int b = 0; b < widthCount; b++) cloneImages[b] = Images[b].Clone(cloneImagesRect, PixelFormat.Format32bppArgb);
            // -------------------------------------------------------------------------------
            Bitmap ClearImage = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            // Создаем Bitmap в 32bppRgb для усреднения всех изображений
            BitmapData clearImageData = ClearImage.LockBits(cloneImagesRect, ImageLockMode.ReadWrite, ClearImage.PixelFormat);
            IntPtr clearPtr = clearImageData.Scan0;
            // Stride is taken as absolute so a bottom-up bitmap still gives a positive buffer
            // length.
            int length = Math.Abs(clearImageData.Stride) * height;
            byte[] rgbValues = new byte[length];
            Marshal.Copy(clearPtr, rgbValues, 0, length);
            // -------------------------------------------------------------------------------
            int wh = width * height;
            // The sums are kept in int per channel, so even thousands of pictures cannot overflow:
            // 255 multiplied by the image count stays well inside int range.
            int[] R = new int[wh];
            int[] G = new int[wh];
            int[] B = new int[wh];
            // Создаем BitmapData для всех изображений и складываем RGB
            for (int a = 0; a < widthCount; a++)
            {
                // The clones are locked in ClearImage's format, which is also 32bpp ARGB, so the
                // byte layout matches the clone.
                BitmapData data = cloneImages[a].LockBits(cloneImagesRect, ImageLockMode.ReadWrite, ClearImage.PixelFormat);
                IntPtr ptr = data.Scan0;
                int length_ = Math.Abs(data.Stride) * height;
                byte[] rgbValues_ = new byte[length_];
                Marshal.Copy(ptr, rgbValues_, 0, length_);
                cloneImages[a].UnlockBits(data);
                for (int r = 0; r < wh; r++)
                {
                    // Pixel r is read at offset r * 4, assuming a stride of exactly width * 4;
                    // that holds for 32bpp, where rows carry no padding.
                    R[r] += rgbValues_[(r * 4) + 2];
                    G[r] += rgbValues_[(r * 4) + 1];
                    B[r] += rgbValues_[(r * 4)];
                }
            }
            // Делим RGB на количество картинок
            for (int r = 0; r < wh; r++)
            {
                // Integer division truncates: three pictures with red values 10, 10 and 11 average
                // to 31 / 3 = 10.
                R[r] /= widthCount;
                G[r] /= widthCount;
                B[r] /= widthCount;
                // Alpha is forced to 255, so the result is always opaque whatever alpha the inputs
                // had.
                rgbValues[(r * 4) + 3] = 255;
                rgbValues[(r * 4) + 2] = (byte)R[r];
                rgbValues[(r * 4) + 1] = (byte)G[r];
                rgbValues[(r * 4)] = (byte)B[r];
            }
            // Заполняем Bitmap попиксельным усреднением
            Marshal.Copy(rgbValues, 0, clearPtr, length);
            ClearImage.UnlockBits(clearImageData);
            // Удаляем ненужные копии изображений
            for (int a = 0; a < widthCount; a++) cloneImages[a].Dispose();
            // -------------------------------------------------------------------------------
            // Переводим в нужный формат
            if (ClearImage.PixelFormat != pixelFormat)
            {
                // Conversion happens only when the requested format differs from 32bpp ARGB; the
                // intermediate bitmap is disposed so that only the returned bitmap is left.
                Bitmap CorrectFormat = new Bitmap(width, height, pixelFormat);
                BitmapData correctData = CorrectFormat.LockBits(cloneImagesRect, ImageLockMode.WriteOnly, ClearImage.PixelFormat);
                Marshal.Copy(rgbValues, 0, correctData.Scan0, length);
                CorrectFormat.UnlockBits(correctData);
                ClearImage.Dispose();
                return CorrectFormat;
            }
            return ClearImage;
        }



        /// <summary>
        /// Ищет динамические области
        /// </summary>
        /// 
        /// <param name="FirstImage">Первое изображение для сравнения</param>
        /// <param name="SecondImage">Второе изображение для сравнения</param>
        /// <param name="Area">Область сравнения</param>
        /// <param name="TotalAreas">Количество областей для поиска, 
        /// если равно 0, то ищет все области</param>
        /// <param name="Accuracy">Точность совпдения областей, чем ниже, тем больше разница областей допустима</param>
        /// <param name="Deviation">Допуск цвета</param>
        /// 
        /// <returns>Список найденных динамических областей, если ошибка, то null</returns>
        public static List<Rectangle> FindDynamicAreas(
            Bitmap FirstImage, Bitmap SecondImage, Size Area,
            int TotalAreas, int Accuracy, int Deviation)
        {
            // Проверки
            if (FirstImage == null)
            {
                // Null or mismatched input is reported on the console and answered with null
                // rather than by throwing.
                Console.WriteLine("FirstImage не должно быть null");
                return null;
            }
            else if (SecondImage == null)
            {
                Console.WriteLine("SecondImage не должно быть null");
                return null;
            }
            else if (FirstImage.Width != SecondImage.Width ||
                FirstImage.Height != SecondImage.Height)
            {
                Console.WriteLine("Изображения должны иметь одинаковый размер");
                return null;
            }
            else if (Area.Width <= 0 || Area.Height <= 0)
            {
                Console.WriteLine("Ширина и высота области поиска должны быть больше 0");
                return null;
            }
            else if (Area.Width > FirstImage.Width ||
                Area.Height > FirstImage.Height)
            {
                Console.WriteLine("Область поиска больше размера изображений");
                return null;
            }

            int width = FirstImage.Width;
            int height = FirstImage.Height;

            // wh is the number of pixels in one search window, for example 10 × 8 = 80.
            int wh = Area.Width * Area.Height;
            Rectangle rect = new Rectangle(0, 0, width, height);

            Bitmap FirstCloneImage = FirstImage.Clone(
                rect, PixelFormat.Format32bppArgb);
            Bitmap SecondCloneImage = SecondImage.Clone(
                rect, PixelFormat.Format32bppArgb);
            // -------------------------------------------------------------------------------
            var FirstImageData = FirstCloneImage.LockBits(rect,
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var FirstImagePtr = FirstImageData.Scan0;
            // The comparisons below index with (y * width + x) * 4, which relies on 32bpp rows
            // having no padding.
            int FirstImagelength = Math.Abs(FirstImageData.Stride) * height;
            var FirstImageArray = new byte[FirstImagelength];
            Marshal.Copy(FirstImagePtr, FirstImageArray, 0, FirstImagelength);
            FirstCloneImage.UnlockBits(FirstImageData);
            // -------------------------------------------------------------------------------
            var SecondImageData = SecondCloneImage.LockBits(rect,
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var SecondImagePtr = SecondImageData.Scan0;
            int SecondImagelength = Math.Abs(SecondImageData.Stride) * height;
            var SecondImageArray = new byte[SecondImagelength];
            Marshal.Copy(SecondImagePtr, SecondImageArray, 0, SecondImagelength);
            SecondCloneImage.UnlockBits(SecondImageData);
            // -------------------------------------------------------------------------------
            // Максимальное доступное смещение по X и Y
            int maxOffsetX = FirstImage.Width - (Area.Width - 1);
            int maxOffsetY = FirstImage.Height - (Area.Height - 1);

            List<Rectangle> DynamicAreas = new List<Rectangle>();
            // Нормализуем на какое количество пикселей могут не совпадать в цвете пиксели изображений
            int wight_min = wh - ((wh * Accuracy) / 100);
            int rect_wight = Area.Width;
            int rect_height = Area.Height;
            // Флаг для прерывания всех циклов
            bool IsBreak = false;
            for (int y = 0; y < maxOffsetY; y++)
            {
                // Переходим к следующей строке в главном изображении
                for (int x = 0; x < maxOffsetX; x++)
                {
                    // hp is the top-left pixel of the candidate window; a window is examined only
                    // when this pixel differs by more than Deviation in some channel.
                    int hp = y * width + x;
                    // Рассчитываем Deviation
                    int Rmin = FirstImageArray[hp * 4 + 2] - Deviation;
                    int Gmin = FirstImageArray[hp * 4 + 1] - Deviation;
                    int Bmin = FirstImageArray[hp * 4] - Deviation;
                    int Rmax = FirstImageArray[hp * 4 + 2] + Deviation;
                    int Gmax = FirstImageArray[hp * 4 + 1] + Deviation;
                    int Bmax = FirstImageArray[hp * 4] + Deviation;
                    // Первый пиксель в фоновом изображении с мертвой зоной
                    if (SecondImageArray[hp * 4 + 2] < Rmin || SecondImageArray[hp * 4 + 2] > Rmax ||
                        SecondImageArray[hp * 4 + 1] < Gmin || SecondImageArray[hp * 4 + 1] > Gmax ||
                        SecondImageArray[hp * 4] < Bmin || SecondImageArray[hp * 4] > Bmax)
                    {
                        /// Если уже есть эта область, то прерываемся, запускаем другие циклы
                        bool is_there_area = false;
                        int c_DynamicAreas = DynamicAreas.Count;
                        for (int i = 0; i < c_DynamicAreas; i++)
                        {
                            // Any overlap with a window already accepted skips this origin, so the
                            // returned rectangles never intersect each other.
                            Rectangle rect_intersect = new Rectangle(x, y, rect_wight, rect_height);
                            if (DynamicAreas[i].IntersectsWith(rect_intersect))
                            {
                                is_there_area = true;
                                break;
                            }
                        }
                        if (is_there_area) continue;
                        // Количество совпавших пикселей одного цвета
                        int _wight = 0;

                        // Обходим область
                        bool rect_break = false;
                        // Обходим строки
                        for (int d = 0; d < rect_height; d++)
                        {
                            // В окне смещаемся по X
                            for (int s = 0; s < rect_wight; s++)
                            {
                                int wp = (y + d) * width + x + s;
                                // Inside the window, equality is exact per channel, and Deviation
                                // plays no part.
                                if (FirstImageArray[wp * 4 + 2] == SecondImageArray[wp * 4 + 2] &&
                                    FirstImageArray[wp * 4 + 1] == SecondImageArray[wp * 4 + 1] &&
                                    FirstImageArray[wp * 4] == SecondImageArray[wp * 4])
                                {
                                    _wight++;
                                    // Counting stops as soon as the limit is passed, because the
                                    // window is rejected at that point.
                                    if (_wight > wight_min)
                                    {
                                        rect_break = true;
                                        break; // flag
                                    }
                                }
                            }
                            if (rect_break) break; // flag
                        }
                        // Добавляем область в результаты
                        if (!rect_break) // если flag = true, то не добавляем
                        {
                            if (TotalAreas > 0)// Если равно 0, то ищем все области
                            {
                                // The limit is checked before adding, so the list ends with
                                // exactly TotalAreas entries and the search stops at the next hit
                                // after that.
                                if (DynamicAreas.Count == TotalAreas) // Если найдено искомое количество областей
                                {
                                    // выключить остальные циклы
                                    IsBreak = true;
                                    break;
                                }
                            }
                            // Либо найдены не все области, либо ищем все, добавляем область
                            DynamicAreas.Add(new Rectangle(x, y, rect_wight, rect_height));
                        }

                    }

                }// конец for x

                // The inner break leaves only the x loop; this flag is what ends the y loop as
                // well.
                if (IsBreak) // если нужное количество найдено выходим полностью
                {
                    break;
                }
            }// конец for y
            
            // The clones are disposed here, but not on early returns, since those happen before
            // any clone is made.
            FirstCloneImage.Dispose();
            SecondCloneImage.Dispose();

            return DynamicAreas;
        }
    }
}
