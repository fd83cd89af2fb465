using System;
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
        /// Накладывает одно изображение на другое с заданной прозрачностью
        /// </summary>
        /// 
        /// <param name="InputImage">Изображение, на которое накладывается ImageOverlay.
        /// 32 bits per pixel, Format32bppRgb, Format32bppArgb</param>
        /// <param name="ImageOverlay">Накладываемое изображение. 
        /// 32 bits per pixel, Format32bppRgb, Format32bppArgb</param>
        /// <param name="Position">Координаты (x, y) куда наложить изображение, основано на углах
        /// изображений</param>
        /// <param name="alpha">Прозрачность</param>
        /// <param name="IgnoreColor">Если установлен цвет, то указанный цвет будет игнорироваться при отрисовке</param>
        /// <param name="color">Цвет для игнорирования</param>
        public static void ImageOverlay(Bitmap InputImage, Bitmap ImageOverlay, Point Position,
            float alpha, bool IgnoreColor = false, Color? color = null)
        {
            // Both bitmaps must be 32bpp so that every 4-byte step is one pixel; an invalid input
            // only writes a console message, and the method returns with InputImage unchanged.
            if (InputImage.PixelFormat != PixelFormat.Format32bppRgb &&
                InputImage.PixelFormat != PixelFormat.Format32bppArgb)
            {
                Console.WriteLine("Искомое изображение должно быть 32 бита");
            }
            else if (ImageOverlay.PixelFormat != PixelFormat.Format32bppRgb &&
                ImageOverlay.PixelFormat != PixelFormat.Format32bppArgb)
            {
                Console.WriteLine("Изображение, на котором искать, должно быть 32 бита");
            }
            else if (InputImage.Width - 1 < Position.X)
            {
                Console.WriteLine("Координата X выходит за пределы ширины изображения");
            }
            else if (InputImage.Height - 1 < Position.Y)
            {
                Console.WriteLine("Координата Y выходит за пределы высоты изображения");
            }
            else
            {
                // Размер параметра Position
                Rectangle ParamClone = new Rectangle(
                        Position.X, Position.Y, ImageOverlay.Width, ImageOverlay.Height);
                // Проверяем размер в пределах допустимых
                if (Position.X + ImageOverlay.Width >= InputImage.Width)
                    ParamClone.Width = InputImage.Width - Position.X;
                // The patch is clipped to InputImage's right and bottom edges; an overlay at X =
                // 90 with width 20 on a 100-wide image is reduced to 10 columns.
                if (Position.Y + ImageOverlay.Height >= InputImage.Height)
                    ParamClone.Height = InputImage.Height - Position.Y;

                // Клон img в размере параметра Position
                Bitmap ImageClone = InputImage.Clone(ParamClone, InputImage.PixelFormat);
                // -------------------------------------------------------------------------------
                // Область из InputImage, заблокирована для R/W
                Rectangle ImageCloneRect = new Rectangle(0, 0, ImageClone.Width, ImageClone.Height);
                // The blend runs on a clone of the covered patch and is then drawn back, so
                // InputImage itself is never locked.
                var ImageData = ImageClone.LockBits(ImageCloneRect,
                    ImageLockMode.ReadWrite, ImageClone.PixelFormat);
                var ImagePtr = ImageData.Scan0;
                // Длина массива изображения
                int Imagelength = Math.Abs(ImageData.Stride) * ImageClone.Height;
                // Массив для считывания данных из ImagePtr
                var ImageArray = new byte[Imagelength];
                // Присваиваем массиву (ImageArray) изображение (ImagePtr)  
                Marshal.Copy(ImagePtr, ImageArray, 0, Imagelength);
                // -------------------------------------------------------------------------------
                // Область из ImageOverlay, заблокирована для R/W
                Rectangle ParamOverlayRect = new Rectangle(0, 0, ImageOverlay.Width, ImageOverlay.Height);
                // ImageOverlay stays locked until after the loop; it must not be in use elsewhere
                // during the call.
                var ParamOverlayData = ImageOverlay.LockBits(
                    ParamOverlayRect, ImageLockMode.ReadWrite, ImageOverlay.PixelFormat);
                var ParamOverlayPtr = ParamOverlayData.Scan0;
                // Длина накладываемого изображения
                int ParamOverlaylength = Math.Abs(ParamOverlayData.Stride) * ImageOverlay.Height;
                // Массив для накладываемого изображения
                var ParamOverlayArray = new byte[ParamOverlaylength];
                // Присваиваем массиву (ParamOverlayArray) изображение (ParamOverlayPtr)  
                Marshal.Copy(ParamOverlayPtr, ParamOverlayArray, 0, ParamOverlaylength);
                // -------------------------------------------------------------------------------
                // Смешиваем пиксели
                for (int i = 0; i < ImageArray.Length; i += 4)
                {
                    // The patch may be clipped narrower than the overlay, so the overlay pixel
                    // is found by row and column in its own stride.
                    int o = i / ImageData.Stride * ParamOverlayData.Stride + i % ImageData.Stride;
                    // Если устанволен ignoreColor
                    if (IgnoreColor)
                    {
                        // Сопоставляем значения
                        if (color?.R == ParamOverlayArray[o + 2] &&  
                            color?.G == ParamOverlayArray[o + 1] && 
                            color?.B == ParamOverlayArray[o])
                        {
                            // When a colour is ignored, the base pixel is left as it is; with
                            // color null every comparison is false, so nothing is skipped.
                            continue;
                        }
                    }

                    // Подсчитываем получившуюся прозрачность
                    ImageArray[i + 2] = (byte)
                        (alpha * ImageArray[i + 2] + (1 - alpha) * ParamOverlayArray[o + 2]);
                    // alpha weights the base image, not the overlay. With alpha 0.25, base 200 and
                    // overlay 100: 0.25*200 + 0.75*100 = 125. Values of alpha outside 0..1 wrap
                    // when cast to byte.
                    ImageArray[i + 1] = (byte)
                        (alpha * ImageArray[i + 1] + (1 - alpha) * ParamOverlayArray[o + 1]);
                    ImageArray[i] = (byte)
                        (alpha * ImageArray[i] + (1 - alpha) * ParamOverlayArray[o]);
                }
                // Присваиваем изображению (ImagePtr) массив (ImageArray)
                Marshal.Copy(ImageArray, 0, ImagePtr, Imagelength);
                // -------------------------------------------------------------------------------
                ImageOverlay.UnlockBits(ParamOverlayData);
                ImageClone.UnlockBits(ImageData);
                // -------------------------------------------------------------------------------   
                // Рисуем клон поверх InputImage
                Graphics g = Graphics.FromImage(InputImage);
                // DrawImage composites the clone onto InputImage; in Format32bppArgb the patch's
                // own alpha channel, which is not blended, takes part in that drawing.
                g.DrawImage(ImageClone, new Point(Position.X, Position.Y));
                g.Dispose();
                // Удаляем временные изображения
                ImageClone.Dispose();
            }
        }



        /// <summary>
        /// Границы допустимых значений каждого канала цвета
        /// </summary>
        private struct ColorMinMax
        {
            /// <summary>
            /// The bounds may go below 0 or above 255, which simply widens the match range.
            /// </summary>
            public int Rmin,Gmin,Bmin,Rmax,Gmax,Bmax ;
            public ColorMinMax(int rmin, int gmin, int bmin, int rmax, int gmax, int bmax)
            {
                this.Rmin = rmin;
                this.Gmin = gmin;
                this.Bmin= bmin;

                this.Rmax = rmax;
                this.Gmax = gmax;
                this.Bmax = bmax;
            }
        }



        /// <summary>
        /// Находит группы пикселей по заданным параметрам
        /// </summary>
        /// 
        /// <param name="Img">Изображение для поиска, 32 bits per pixel</param>
        /// <param name="ListColor">Список карты цветов</param>
        /// <param name="ListColorMin">Список минимаьного количества пикселей карты цвета</param>
        /// <param name="Deviation">Отклонение для всех цветов</param>
        /// <param name="MinColor">Минимальное количество соответствующих карте цветов, которое нужно найти</param>
        /// <param name="SizeObject">Размеры объекта, содержащегося в карте цветов. Размер искомого объекта.</param>
        /// <param name="SizeNoSearch">Размеры зоны где не искать</param>
        /// <param name="MinPixel">Минимальное количество пискелей которые должны быть найдены во всех группах пикселей</param>
        /// <param name="MaxPixel">Максимальное количество пискелей которые должны быть найдены во всех группах пикселей</param>
        /// <param name="CountObject">Количество объектов для поиска, если равно 0, то ищет все</param>
        /// 
        /// <returns>Список всех найденных групп пикселей 
        /// 
        /// <para>LocationAverage => среднее местоположение всех пикселей, которые были найдены в области</para>
        /// <para>FirstPixel => пиксель, который был первым найден в этой группе, относительно которого были рассчитаны пиксели вокруг</para>
        /// <para>FoundColors => перечень цветов карты с соответстувющим количеством пикселей. 
        /// Цвет (RRGGBB)(формат ключа FFFFFF), количество пикселей (значение ключа)</para></returns>
        public static System.Collections.Generic.List<System.Collections.Hashtable> FindHeapColor(System.Drawing.Bitmap Img, System.Collections.Generic.List<System.Drawing.Color> ListColor, System.Collections.Generic.List<int> ListColorMin, int Deviation, int MinColor, System.Drawing.Size SizeObject, System.Drawing.Size SizeNoSearch, int MinPixel, int MaxPixel, int CountObject)
        {
            // Проверки 
            if (Img == null)
            {
                // Null lists throw instead of returning null, because only Img is checked for
                // null.
                System.Console.WriteLine("Изображение == null");
                return null;
            }
            else if (ListColor.Count != ListColorMin.Count)
            {
                System.Console.WriteLine("Количество ListColor != количеству ListColorMin");
                return null;
            }
            else if (ListColor.Count < MinColor)
            {
                System.Console.WriteLine("ListColor.Count меньше MinColor");
                return null;
            }
            else if (SizeObject.Width > Img.Width || SizeObject.Height > Img.Height)
            {
                System.Console.WriteLine("Размер объекта больше чем размер изображения");
                return null;
            }
            else if (SizeNoSearch.Width > Img.Width || SizeNoSearch.Height > Img.Height)
            {
                System.Console.WriteLine("Размер зоны где не искать больше чем размер изображения");
                return null;
            }

            /// Клонируем в Format32bppArgb, тот же Format32bppRgb
            if (Img.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppRgb
                && Img.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
            {
                // Non-32bpp input is converted to a local clone; the caller's bitmap is never
                // locked or modified.
                Img = new System.Drawing.Bitmap(Img);
            }
            // Переменные для записи и чтения не трогаемого исходного изображения Img
            int widthImg = Img.Width;
            int heightImg = Img.Height;
            var rectImg = new System.Drawing.Rectangle(0, 0, widthImg, heightImg);
            System.Drawing.Imaging.BitmapData Img_data = Img.LockBits(rectImg,
                System.Drawing.Imaging.ImageLockMode.ReadWrite, Img.PixelFormat);
            System.IntPtr Img_ptr = Img_data.Scan0;
            // Offsets i * 4 below assume a stride of exactly width * 4, which 32bpp guarantees.
            int ImgImagelength = System.Math.Abs(Img_data.Stride) * heightImg;
            byte[] ImgImageArray = new byte[ImgImagelength];
            System.Runtime.InteropServices.Marshal.Copy(Img_ptr, ImgImageArray, 0, ImgImagelength);
            Img.UnlockBits(Img_data);
            // Список координат найденных первых пикселей для каждой группы (цвета ещё не проверялись на весь Rect)
            System.Collections.Generic.List<System.Drawing.Point> findLocation
                = new System.Collections.Generic.List<System.Drawing.Point>();
            // Массив массивов подсчитанных цветов, [n] found
            System.Collections.Generic.List<int[]> countPixelColorList
                = new System.Collections.Generic.List<int[]>();
            // Среднее местоположениe всех пикселей в группе [n] found
            System.Collections.Generic.List<System.Drawing.Point> findLocationAverage
                = new System.Collections.Generic.List<System.Drawing.Point>();
            // Количество цветов для поиска
            int count_ListColor = ListColor.Count;
            // массив для минимизации, когда будем запускать найдем с одного пикселя не запускать n группу
            int[,] massPixel = new int[widthImg, heightImg];
            // massPixel packs each pixel as R | G<<8 | B<<16, so red ends up in the low byte and
            // blue in the high byte.
            int whImg = widthImg * heightImg;
            // Каждый пиксель сложим в один unit (4, т.к. unit 32 бита)
            for (int i = 0; i < whImg; i++)
                massPixel[i % widthImg, i / widthImg] =
                    ImgImageArray[i * 4 + 2] +
                    (ImgImageArray[i * 4 + 1] << 8) +
                    (ImgImageArray[i * 4] << 16);
            // Получаем краевые уровни цветов для условий (доля в процентах)
            // Список всех краевых цветов
            System.Collections.Generic.List<ColorMinMax> ColorMinMaxList
                = new System.Collections.Generic.List<ColorMinMax>();
            #region Краевые уровни
            for (int i = 0; i < count_ListColor; i++)
            {
                // Deviation is a percentage of 255 using integer arithmetic: Deviation 10 gives 10
                // * 255 / 100 = 25 on each side.
                ColorMinMax ColorMinMax_ = new ColorMinMax(
                    ListColor[i].R - Deviation * 255 / 100,
                    ListColor[i].G - Deviation * 255 / 100,
                    ListColor[i].B - Deviation * 255 / 100,
                    ListColor[i].R + Deviation * 255 / 100,
                    ListColor[i].G + Deviation * 255 / 100,
                    ListColor[i].B + Deviation * 255 / 100);
                ColorMinMaxList.Add(ColorMinMax_);
            }
            #endregion
            // Флаг для прерывания циклов
            bool IsBreak = false;
            // Поиск происходит построчно с лева на право в строке
            // В данном случае, мы ищем слева на права и сверху вниз, 
            // цвета входящие в указанный диапазон. Если мы нашли такой пиксель, то
            // запоминаем координаты этого пикселя, из этих координат запускаем второй цикл,
            // который проверяет цвета ВОКРУГ данного пикселя в зоне SizeObject
            // Теперь у нас есть массив координат, где мы нашли волнительные цвета
            // 1 цикл - перебор вертикали
            for (int by = 0; by < heightImg; by++)
            {
                // 2 цикл - перебор горизонтали
                for (int bx = 0; bx < widthImg; bx++)
                {
                    // Раскладываем пиксель на каналы
                    int red_ = massPixel[bx, by] & 255;
                    int green_ = (massPixel[bx, by] >> 8) & 255;
                    int blue_ = massPixel[bx, by] >> 16;
                    // Проверяем текущий пиксель на все цвета в списке для поиска (listMinMax)
                    for (int i = 0; i < count_ListColor; i++)
                    {
                        if (red_ >= ColorMinMaxList[i].Rmin
                            && red_ <= ColorMinMaxList[i].Rmax
                            && green_ >= ColorMinMaxList[i].Gmin
                            && green_ <= ColorMinMaxList[i].Gmax
                            && blue_ >= ColorMinMaxList[i].Bmin
                            && blue_ <= ColorMinMaxList[i].Bmax)
                        {
                            // Flag для прерывания одного цикла, если область уже была проверена
                            bool IsBreak2 = false;

                            // Проверяем входит ли этот пиксель в найденные области
                            int count_arrayFound = findLocation.Count;
                            // Each accepted pixel suppresses a SizeNoSearch zone centred
                            // horizontally on it and extending downward, so nearby pixels do not
                            // start duplicate groups.
                            for (int d = 0; d < count_arrayFound; d++)
                            {
                                var rectNoFind = new System.Drawing.Rectangle(
                                    findLocation[d].X - SizeNoSearch.Width / 2,
                                    findLocation[d].Y, SizeNoSearch.Width, SizeNoSearch.Height);
                                if (rectNoFind.Contains(bx, by))
                                {
                                    IsBreak2 = true;
                                    break;
                                }
                            }
                            // continue moves on to the next list colour for the same pixel, so one
                            // pixel can still start a group through a later colour.
                            if (IsBreak2) continue; // К следующему цвету
                            // Если этот пиксель входит в массив уже найденных пикселей, 
                            // то прерываемся, и переходим к другому найденному пикселю

                            // Средняя координата X для определения группы
                            int X_Average = 0;
                            int Y_Average = 0;
                            // Сумма существующих пикселей
                            int countExist = 0;
                            // Массив всех подсчитанных пикселей каждого цвета
                            int[] arrayCountPixelColor = new int[count_ListColor];
                            // Устанавливаем все значения в 0
                            for (int i_ = 0; i_ < arrayCountPixelColor.Length; i_++) arrayCountPixelColor[i_] = 0;
                            // Начинаем исследовать пиксели вокруг в зоне размера объекта
                            for (int by_o = 0; by_o < SizeObject.Height; by_o++) // По y
                            {
                                // The object window covers x from -W/2 up to W/2 - 1 and rows from
                                // 0 to H - 1 below the start pixel. With W = 5 this means -2..1,
                                // four columns.
                                for (int bx_o = -SizeObject.Width / 2; bx_o < SizeObject.Width / 2; bx_o++)// По x
                                {
                                    // Защита выхода за края изображения
                                    if (bx + bx_o < 0 || bx + bx_o >= widthImg) continue;
                                    // There is no upper check because by_o starts at 0 and by is
                                    // already at least 0.
                                    if (by + by_o >= heightImg) continue;
                                    // Проверяем пиксели, которые входят
                                    for (int k = 0; k < count_ListColor; k++)
                                    {
                                        int red_o = massPixel[bx + bx_o, by + by_o] & 255;
                                        int green_o = (massPixel[bx + bx_o, by + by_o] >> 8) & 255;
                                        int blue_o = massPixel[bx + bx_o, by + by_o] >> 16;
                                        if (red_o >= ColorMinMaxList[k].Rmin
                                            && red_o <= ColorMinMaxList[k].Rmax
                                            && green_o >= ColorMinMaxList[k].Gmin
                                            && green_o <= ColorMinMaxList[k].Gmax
                                            && blue_o >= ColorMinMaxList[k].Bmin
                                            && blue_o <= ColorMinMaxList[k].Bmax)
                                        {
                                            // A pixel that falls within several colour ranges is
                                            // counted once for each of them, both in countExist
                                            // and in the average.
                                            arrayCountPixelColor[k]++; // Подсчитываем цвета
                                            countExist++;
                                            X_Average += bx + bx_o;
                                            Y_Average += by + by_o;
                                        }
                                    }
                                }
                            }// Конец подсчета
                            if (countExist > 0)
                            {
                                // The average is an integer mean of matched positions; when
                                // nothing matched it stays (0, 0).
                                X_Average /= countExist;
                                Y_Average /= countExist;
                            }
                            // Подсчитанных цветов в нормадьной дельте (больше чем нужно найти), если flag
                            // верен, то добавляем эту позицию в список координат
                            int allcallcolor = 0;
                            bool ifCorrect = true;
                            int cfact = arrayCountPixelColor.Length;
                            for (int k = 0; k < cfact; k++)
                            {
                                // A colour counts toward MinColor only when its own count reaches
                                // the matching ListColorMin entry.
                                if (arrayCountPixelColor[k] < ListColorMin[k]) continue;
                                allcallcolor++;
                            }
                            // Если найденного числа цветов не хватает до MinColor, то это не объект
                            if (allcallcolor < MinColor) ifCorrect = false;
                            // Проверка условия по MinPixel и MaxPixel
                            // Подсчитываем все существующие пиксели в цветах карты 
                            int countPixels_ = 0;
                            // This sums the counts of all the group's colours.
                            for (int k = 0; k < cfact; k++) countPixels_ += arrayCountPixelColor[k];
                            if (MinPixel != 0) // Если равно 0 то не проверяем
                            {
                                if (countPixels_ < MinPixel) ifCorrect = false;
                            }
                            if (MaxPixel != 0) // Если равно 0 то не проверяем
                            {
                                if (countPixels_ > MaxPixel) ifCorrect = false;
                            }
                            // Добавляем (или нет) это позицию, и массив пискелей
                            if (ifCorrect)
                            {
                                // The limit is tested before adding, so exactly CountObject groups
                                // are returned.
                                if (CountObject != 0 // Если равно 0 то не проверяем
                                    && findLocation.Count == CountObject)
                                {
                                    // Искомое количество объектов найдено
                                    IsBreak = true;
                                    // Прерываем этот пиксель и выходим из всех циклов
                                    break;
                                }
                                // Добавляем
                                findLocation.Add(new System.Drawing.Point(bx, by));
                                countPixelColorList.Add(arrayCountPixelColor);
                                findLocationAverage.Add(new System.Drawing.Point(X_Average, Y_Average));
                            }
                        }
                    }
                    // Выходим из всех циклов после того как нашли CountObject объектов
                    if (IsBreak)
                    {
                        break;
                    }
                }
                // Выходим из всех циклов после того как нашли CountObject объектов
                if (IsBreak)
                {
                    break;
                }
            }
            // Формируем результат
            var resultFoundPixel = new System.Collections.Generic.List<System.Collections.Hashtable>();
            int cfc = findLocation.Count;
            for (int i = 0; i < cfc; i++)
            {
                // Keys are case-insensitive under the current culture, so "firstpixel" finds
                // "FirstPixel".
                var result = new System.Collections.Hashtable(System.StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true));
                result["LocationAverage"] = findLocationAverage[i];
                result["FirstPixel"] = findLocation[i];
                // Перебираем все запрошенные цвета и записываем в массив сколько в группе есть пикселей каждого цвета
                var arr = new System.Collections.Specialized.OrderedDictionary();
                for (int c = 0; c < ListColor.Count; c++)
                {
                    // Keys are RRGGBB in upper-case hex, for example "FF8000". If ListColor
                    // contains the same colour twice, Add throws.
                    arr.Add(ListColor[c].R.ToString("X2") + ListColor[c].G.ToString("X2") + ListColor[c].B.ToString("X2"), countPixelColorList[i][c]);
                }
                result["FoundColors"] = arr;
                resultFoundPixel.Add(result);
            }
            return resultFoundPixel;
        }
    }
}
