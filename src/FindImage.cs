/*
 * Finds a template bitmap, or a single colour, inside a larger bitmap and returns the hits as
 * case-insensitive Hashtables keyed by Location, plus Accuracy and FirstPixel for template
 * searches or Color for colour searches. FindBitmapMultiThreading is the entry point for template
 * searches. It validates the arguments and may have SplitImage cut the big image into overlapping
 * fragments. It then runs SearchBitmap (24-bit, pointer based, VersionFind 1) or FindBitmap
 * (32-bit, byte-array based, otherwise) on each fragment in its own task. Finally it shifts
 * fragment-relative points back to whole-image coordinates and drops repeats. FindColor is a
 * standalone per-pixel scan, and Coordinates, ListComparer and OffSet serve FindBitmap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace psClick {
    /// <summary>
    /// Holds only static methods plus nested helper types, so no state survives between calls;
    /// everything a search needs comes in through its arguments.
    /// </summary>
    public class FindImage
    {
        /// <summary>
        /// Поиск заданного рисунка на изображении (24 бита)
        /// </summary>
        /// <param name="smallBmp">Искомое изображение</param>
        /// <param name="bigBmp">Изображение, на котором ищем</param>
        /// <param name="tolerance">Допуск</param>
        /// <param name="accuracy">Точность</param>
        /// <param name="count">Количество результатов</param>
        /// <param name="bgColor">Цвет фона для игнорирования</param>
        /// <param name="withDuplicates">Дубликаты</param>
        /// <param name="outScreen">Поиск с выходом за края изображения</param>
        /// <param name="DisposeBitmapBig">Освободить изображения после поиска</param>
        /// <returns>Возвращает список результатов</returns>
        public static unsafe List<Hashtable> SearchBitmap(Bitmap smallBmp, Bitmap bigBmp, double tolerance, int accuracy, ushort count, Color? bgColor, bool withDuplicates, bool outScreen, bool DisposeBitmapBig = false)
        {
        	// Works directly on locked pixel memory. Every top-left position where the template
        	// fits inside bigBmp is compared pixel by pixel. A position is abandoned as soon as
        	// more than minPixels non-background template pixels differ by more than the tolerance
        	// in some channel. Both locks request Format24bppRgb, so the byte layout read below is
        	// three bytes per pixel.
        	int smallBmpWidth = smallBmp.Width;
        	int smallBmpHeight = smallBmp.Height;
            int smallBmpWidthBytes = smallBmpWidth * 3; // 24 бита = 3 байта
            // Total template pixel count, background included; the accuracy figures subtract
            // ignoreAmount from it.
            int smallSz = smallBmpWidth * smallBmpHeight;
            int offset = 0;
            // Блокируем малую картинку для доступа к памяти и ускорения доступа к пикселам
            BitmapData smallBmpData = smallBmp.LockBits(new Rectangle(0, 0, smallBmp.Width, smallBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // Фиксируем в памяти малую картинку
            byte* smallPtr = (byte*)smallBmpData.Scan0;
            // Отток блокирования
            int smallBmpDataStride = smallBmpData.Stride;
            // Padding bytes at the end of each locked row, since the stride is rounded up to a
            // multiple of four. Example: a 5-pixel-wide template has 15 pixel bytes, a stride of
            // 16 and gapSmall 1.
            int gapSmall = smallBmpDataStride - smallBmpWidthBytes;
            // Caches whether a background colour was given, so the inner comparison tests a bool
            // instead of the nullable.
            bool bgColorceckFlag = bgColor != null;
            // Counts template pixels exactly equal to bgColor. Those pixels are skipped during
            // comparison and left out of both the mismatch budget and the Accuracy denominator.
            int ignoreAmount = 0;
            int colorR = 0;
            int colorG = 0;
            int colorB = 0;
            // Если указан цвет для игнорирования, ищем количество таких пикселов
            if (bgColor != null) {
            	// The background channels are unpacked once so the per-pixel tests compare plain
            	// ints.
            	colorR = bgColor.Value.R;
            	colorG = bgColor.Value.G;
            	colorB = bgColor.Value.B;
            	int colorOffset = 0;
            	for (int smallRows = 0; smallRows < smallBmpHeight; smallRows++) {
            		for (int smallColumns = 0; smallColumns < smallBmpWidth; smallColumns++) {
            			// LockBits in Format24bppRgb stores each pixel as B, G, R, so the first
            			// byte is compared with colorB.
            			bool pixelsFlagB = smallPtr[colorOffset++] == colorB;
            			bool pixelsFlagG = smallPtr[colorOffset++] == colorG;
            			bool pixelsFlagR = smallPtr[colorOffset++] == colorR;
            			if (pixelsFlagB && pixelsFlagG && pixelsFlagR) {
            				ignoreAmount++;
            			}
            		}
            		// Skips the row padding so colorOffset points at the first pixel of the next
            		// template row.
            		colorOffset += gapSmall;
            	}
            }
            // Mismatch budget: how many non-background template pixels may fail the colour test
            // before a position is rejected, rounded down by integer division. Example: a 10x10
            // template with 20 background pixels and accuracy 90 gives (100 - 20) * 10 / 100 = 8
            // allowed mismatches. Accuracy 100 gives 0, so every compared pixel must match.
            int minPixels = (smallSz - ignoreAmount) * (100 - accuracy) / 100;
            // Per-channel allowed difference in byte units. FindBitmapMultiThreading passes
            // Deviation / 255, so Deviation 30 becomes 30 / 255, and Convert.ToInt32 rounds 255
            // times that back to 30.
            int sizeTolerance = Convert.ToInt32(255 * tolerance);
            // [count] нужных совпадений
            ++count;
            // Размер необходимого полотна
            int width = 0;
            int height = 0;
            // Without outScreen, width and height stay 0, so there is no padding and the
            // coordinate corrections below subtract nothing.
            if (outScreen) {
            	// With outScreen the image is padded on every side. A template may then
            	// start up to width columns or height rows outside and still reach the required
            	// match count. Example: minPixels 8 and a 4x4 template give width 2 and height 2.
            	width = Convert.ToInt32(Math.Ceiling((double)minPixels / (double)smallBmpHeight));
            	height = Convert.ToInt32(Math.Ceiling((double)minPixels / (double)smallBmpWidth));
            	// The canvas is wider by width columns on each side and taller by height rows
            	// above and below. DrawImage places the original at (width, height), so padded
            	// coordinates equal original coordinates plus that offset.
            	Bitmap bmp = new Bitmap(bigBmp.Width + width * 2, bigBmp.Height + height * 2);
            	Graphics graph = Graphics.FromImage(bmp);
            	graph.DrawImage(bigBmp, width, height);
            	// Replaces bigBmp with the padded copy. The caller's bitmap is disposed only when
            	// DisposeBitmapBig is set; the padded copy is always disposed at the end.
            	if (DisposeBitmapBig) bigBmp.Dispose();
            	// Copies the canvas into a new bitmap before the Graphics object and the canvas
            	// are disposed, so bigBmp remains usable after those two disposals.
            	bigBmp = new Bitmap(bmp);
            	graph.Dispose();
            	bmp.Dispose();
            }
            // Фильтр по размеру шаблона на большом полотне
            int sRows = bigBmp.Height;
            // Number of left positions at which the template fits horizontally. The padded
            // width already holds the columns outside on both sides.
            int sColums = bigBmp.Width - smallBmpWidth + 1;
            // Number of top positions at which the template fits vertically. Together with sColums
            // it bounds the scan so the template never reads past the locked big image. Example: a
            // 200x100 image and a 20x10 template give 181 column positions and 91 row positions.
            int sHeight = sRows - smallBmpHeight + 1;
            // Bytes memOffset advances across one row of positions, three per position. gapBig
            // then adds the rest of the stride, so memOffset lands exactly on the start of the
            // next image row. Example: stride 600 and 181 positions give sWidth 543 and gapBig 57.
            int sWidth = sColums * 3; // 24 бита = 3 байта
            // Позиция в памяти
            int memOffset = 0;
            // Блокируем big-картинку
            BitmapData bigBmpData = bigBmp.LockBits(new Rectangle(0, 0, bigBmp.Width, bigBmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // Фиксируем в памяти big-картинку
            byte* bigPtr = (byte*)bigBmpData.Scan0;
            int bigBmpDataStride =bigBmpData.Stride;
            // Нужная ширина в памяти
            int gapBig = bigBmpDataStride - sWidth;
            // Carries the verdict of the most recent position out of the loops; the row-exit test
            // after the column loop reads it together with count.
            bool foundflag = true;
            // Holds the original-image coordinates of the first template pixel that matched at the
            // current position, reported as FirstPixel.
            int[] zeroPoint = new int[2];
            // Список координат
            List<Rectangle> toleranceLocations = new List<Rectangle>();
            // Список результатов
            List<Hashtable> result = new List<Hashtable>();

            // Поиск по всей зоне определенного размера
            for (int bigRows = 0; bigRows < sHeight; bigRows++) {
            	// Loop over positions in one row. memOffset is the byte offset of the top-left
            	// pixel of the current position in the big image. It grows by three per column and
            	// by gapBig per row, and is not reset inside a row.
            	for (int bigColumns = 0; bigColumns < sColums; bigColumns++) {
            		// Получим позицию в которой будем сравнивать картинки
            		int _memOffset = memOffset;

            		// offset is the template byte cursor and _offset keeps its starting value,
            		// which is 0 at every position. This lets the cursor be restored after the
            		// position even when a rejection stops it mid-template.
            		int _offset = offset;
            		// Remaining mismatch budget for this position, starting from minPixels.
            		int _ignoreAmount = minPixels;

            		// Counts template pixels that matched within tolerance; it feeds the Accuracy
            		// percentage.
            		int confirmedPixels = 0;
            		// Сравнение картинок по высоте, если был цвет игнорирования, то пикселы этого цвета считаются совпавшими
            		bool goodTolerance = true;

            		// Сравнение картинок по высоте
            		for (int smallHeight = 0; smallHeight < smallBmpHeight; smallHeight++) {
            			// Set again for each template row, so a row that finishes within the
            			// budget leaves it true; a rejection breaks out before it is set again.
            			foundflag = true;
            			for (int smallWidth = 0; smallWidth < smallBmpWidth; smallWidth++) {
            				bool pixelMatches = true;
            				// Template pixels equal to bgColor are skipped without comparison: the
            				// budget is untouched and confirmedPixels does not grow, matching
            				// their removal from the Accuracy denominator. Only the template pixel
            				// is tested, so whatever the big image holds under it does not matter.
            				if (bgColorceckFlag && smallPtr[offset] == colorB && smallPtr[offset + 1] == colorG && smallPtr[offset + 2] == colorR) {
            					_memOffset += 3;
            					offset += 3;
            					continue;
            				}
            				// Сравнение по ширине
            				for (int inputColor = 0; inputColor < 3; inputColor++) {
            					// Bytes are compared in storage order (B, G, R) at matching
            					// offsets in both images. A channel passes when the big value lies
            					// within sizeTolerance of the template value in either direction.
            					// Example: template 120 with tolerance 10 accepts big values 110
            					// through 130.
            					int bigId = _memOffset + inputColor;
            					int smallId = offset + inputColor;
            					// Если отклонение от цвета слишком большое, цвета не равны
            					if ((bigPtr[bigId] + sizeTolerance) < smallPtr[smallId] || (bigPtr[bigId] - sizeTolerance) > smallPtr[smallId]) {
            						pixelMatches = false;
            						break;
            					}
            				}

            				// Если толерантность превышена, выходим
            				if (!pixelMatches) {
            					// Each failing pixel spends one unit of the budget. The position
            					// fails only when the budget goes negative, so exactly minPixels
            					// mismatches are still accepted.
            					_ignoreAmount--;

            					if (_ignoreAmount < 0) {
            						foundflag = false;
            						break;
            					}
            				} else {
            					confirmedPixels++;
            					if (goodTolerance) {
            						// Only the first matching pixel in scan order is recorded.
            						// Subtracting width and height converts padded coordinates to
            						// original ones, so with outScreen the point can be negative.
            						zeroPoint[0] = bigColumns + smallWidth - width;
            						zeroPoint[1] = bigRows + smallHeight - height;
            						goodTolerance = false;
            					}
            				}
            				_memOffset += 3;
            				offset += 3;
            			}

            			// A rejected position stops the row loop at once, and the remaining
            			// template rows are not examined.
            			if (!foundflag) {
            				break;
            			}

            			// Instead of relying on the per-pixel increments, both cursors are
            			// recomputed from the position's start plus (row + 1) strides. This also
            			// steps over the template's row padding and the rest of the big image row.
            			offset = _offset;
            			_memOffset = memOffset;
            			offset += smallBmpDataStride * (1 + smallHeight);
            			_memOffset += bigBmpDataStride * (1 + smallHeight);
            		}

            		// True here only when every template row completed without the budget going
            		// negative.
            		if (foundflag) {
            			if (confirmedPixels < smallSz - minPixels - ignoreAmount) {
            				break;
            			}

            			// Keys are matched case-insensitively under the current culture, so
            			// "location" reads the same entry. Location is the top-left in
            			// original-image coordinates and is negative when the position starts in
            			// the padding. Accuracy uses integer division: 72 matched of 80
            			// non-background pixels gives 90. FirstPixel and Accuracy are left out for
            			// a 1x1 template.
            			Hashtable rez = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true));
            			// Координаты левого верхнего угла
            			rez["Location"] = new Point(bigColumns - width, bigRows - height);
            			// Если не поиск пиксела
            			if (smallBmpWidth > 1 || smallBmpHeight > 1) {
            				// Точность
            				rez["Accuracy"] = (confirmedPixels * 100) / (smallSz - ignoreAmount);
            				// Первый пиксел
            				rez["FirstPixel"] = new Point(zeroPoint[0], zeroPoint[1]);
            			}
            			// Отправлять только уникальные результаты
            			bool flag = true;
            			// Without duplicates, a hit is dropped when its top-left lies inside the
            			// rectangle of a hit already kept. Rectangle.Contains excludes the right
            			// and bottom edges: with a 10x10 template kept at (5,5), a hit at (14,14)
            			// is dropped and one at (15,5) is kept. Both rectangles and positions use
            			// padded coordinates, so they are comparable.
            			if (!withDuplicates) {
            				// Проверим, не входит ли найденный результат в уже сохраненные
            				foreach (Rectangle each in toleranceLocations) {
            					if (each.Contains(bigColumns, bigRows)) {
            						flag = false;
            						break;
            					}
            				}
            			}
            			// Dropped duplicates are neither returned nor counted against count.
            			if (flag) {
            				result.Add(rez);
            				toleranceLocations.Add(new Rectangle(bigColumns, bigRows, smallBmp.Width, smallBmp.Height));
            				// count was incremented once before the scan so that 1 can serve as
            				// the stop marker. A requested 3 becomes 4 and reaches 1 after the
            				// third kept hit. A requested 0 becomes 1 and drops to 0 on the first
            				// hit. From then on this branch is skipped, so the search runs to the
            				// end with no limit.
            				if (count != 0) {
            					count--;
            					// 1 - это принудительная остановка с накопленными результатами
            					if (count ==1) {
            						// This break leaves only the column loop. The check after that
            						// loop sees count == 1 and leaves the row loop as well.
            						break;
            					}
            				}
            			}
            		}
            		// Restores the template cursor for the next position, since a rejection leaves
            		// offset pointing somewhere inside the template.
            		offset = _offset;
            		memOffset += 3;
            	}
            	// Ends the scan once the requested number of hits has been kept. Before the first
            	// hit of an unlimited search, count is also 1, but foundflag cannot be true at a
            	// row's end then. A true value there would mean a hit was just kept, which already
            	// dropped count to 0.
            	if (foundflag && count == 1) {
            		break;
            	}
            	// Moves from the byte after the last position in this row to the first pixel of
            	// the next image row, i.e. to (row + 1) * stride.
            	memOffset += gapBig;
            }

            // Убираем взятые в блок ресурсы
            bigBmp.UnlockBits(bigBmpData);
            smallBmp.UnlockBits(smallBmpData);

            // With DisposeBitmapBig both inputs are disposed. Under outScreen, bigBmp is by now
            // the padded copy, because the caller's bitmap was disposed when the padding was made.
            // Without the flag, only a padded copy made here is disposed, and the caller's bitmaps
            // are left alone.
            if (DisposeBitmapBig) {
            	smallBmp.Dispose();
            	bigBmp.Dispose();
            } else if (outScreen) {
            	bigBmp.Dispose();
            }

            // The list is in scan order: top position row first, left to right within a row. It is
            // empty when nothing matched.
            return result;
        }

        /// <summary>
        /// Подготовка к поиску изображения в многопоточном режиме
        /// </summary>
        /// <param name="Small">Искомое изображение</param>
        /// <param name="Big">Изображение, на котором ищем</param>
        /// <param name="CountImage">Количество искомых изображений (результатов поиска)</param>
        /// <param name="Accuracy">Точность</param>
        /// <param name="Deviation">Отклонение от цвета</param>
        /// <param name="CountAttempts">Процент должного прохождения</param>
        /// <param name="FonColor">Цвет фона для игнорирования (-1 нет фона)</param>
        /// <param name="CountThread">Количество задействованных потоков</param>
        /// <param name="WithDuplicates">Дубликаты</param>
        /// <param name="OutScreen">Поиск видимых изображений</param>
        /// <param name="VersionFind">Версия поиска изображения</param>
        /// <returns>Массив или пустой массив, если не найдено</returns>
        public static List<Hashtable> FindBitmapMultiThreading(Bitmap Small, Bitmap Big, int CountImage, int Accuracy, int Deviation, int CountAttempts, int FonColor, int CountThread, bool withDuplicates, bool outScreen, int VersionFind)
        {
          	// Проверки
            // Проверка поиска изображения
            if (VersionFind == 1 && !(Small.PixelFormat == PixelFormat.Format24bppRgb)) {
            	// Bad arguments print a message and return null rather than throwing, so callers
            	// must test for null as well as for an empty list. VersionFind 1 needs both images
            	// in Format24bppRgb, and VersionFind 2 needs 32-bit Rgb or Argb. Any other
            	// VersionFind skips these format checks and is routed to FindBitmap, which applies
            	// its own 32-bit checks.
            	Console.WriteLine("Искомое изображение должно быть 24 бита");
            	return null;
            }
            else if (VersionFind == 1 && !(Big.PixelFormat == PixelFormat.Format24bppRgb))
            {
            	Console.WriteLine("Изображение, на котором искать, должно быть 24 бита");
            	return null;
            }
            // Проверка поиска изображения
            else if (VersionFind == 2 && Small.PixelFormat != PixelFormat.Format32bppRgb && !(Small.PixelFormat == PixelFormat.Format32bppArgb))
            {
            	Console.WriteLine("Искомое изображение должно быть 32 бита");
            	return null;
            }
            else if (VersionFind == 2 && Big.PixelFormat != PixelFormat.Format32bppRgb && !(Big.PixelFormat == PixelFormat.Format32bppArgb))
            {
            	Console.WriteLine("Изображение, на котором искать, должно быть 32 бита");
            	return null;
            }
            // Против краша
            else if (Big.Width < Small.Width || Big.Height < Small.Height)
            {
            	// A template larger than the big image in either dimension would leave no position
            	// where it fits, so it is refused here.
            	Console.WriteLine("Изображение, на котором искать, меньше искомого");
            	return null;
            }
            // Проверка неверных значений
            else if (Accuracy <= 0 || Accuracy > 100)
            {
            	// Accuracy is the percentage of non-background template pixels that must match. 0
            	// is refused, and 100 demands every compared pixel.
            	Console.WriteLine("Accuracy должно быть от 0 до 100");
            	return null;
            }
            else if (Deviation < 0 || Deviation > 255)
            {
            	// Deviation is a per-channel byte difference, so it is limited to the byte range.
            	Console.WriteLine("Deviation должно быть от 0 до 255");
            	return null;
            }
            else
            {
                // resultList gathers merged hits in whole-image coordinates. bitmapParts and
                // partRects are filled in step by SplitImage, so index k of one list describes
                // index k of the other.
                var resultList = new List<Hashtable>();
                var bitmapParts = new List<Bitmap>();
                var partRects = new List<Rectangle>();
                // FonColor -1 means no background colour; other values are Win32 colours.
                Color? bgColor = FonColor > -1 ? ColorTranslator.FromWin32(FonColor) : (Color?)null;
                // Если потоков больше 1, то разбиваем изображение
                if (CountThread > 1) SplitImage(Big, Small.Size, bitmapParts, partRects, CountThread);
                // Количество заданий
                int num = bitmapParts.Count;
                // Если нет, то выполняем поиск без потоков
                if (num == 0)
                {
                	// No split was made, either because CountThread is 1 or less or because no
                	// layout fits the image. One search then runs on this thread on the caller's
                	// own bitmaps, with DisposeBitmapBig left false so they stay alive.
                	if (VersionFind == 1)
                		return SearchBitmap(Small, Big, Deviation / 255d, Accuracy, (ushort)CountImage, bgColor, withDuplicates, outScreen);
                	else
                		return FindBitmap(Small, Big, CountImage, Accuracy, Deviation, CountAttempts, FonColor);
                }
                // Если потечных изображений 2 и выше то ищем изображение в многопоточном режиме
                else
                {
                    // One task per fragment. The tasks are created unstarted and launched in a
                    // separate loop once all copies exist.
                    var t = new Task<List<Hashtable>>[num];
                    int i;
                    for (i = 0; i < num; ++i)
                    {
                        // Фиксируем параметры поиска
                        Bitmap BigTmp = new Bitmap(bitmapParts[i]);
                        // Each task gets its own copies of the fragment and the template, so no
                        // Bitmap object is used from two threads. The lambdas capture these
                        // per-iteration locals rather than the loop index. The search disposes
                        // both copies because DisposeBitmapBig is true.
                        Bitmap SmallTmp = new Bitmap(Small);
                        if (VersionFind == 1)
                        	t[i] = new Task<List<Hashtable>>(() => SearchBitmap(SmallTmp, BigTmp, Deviation / 255d, Accuracy, (ushort)CountImage, bgColor, withDuplicates, outScreen, true));
                        else
                        	t[i] = new Task<List<Hashtable>>(() => FindBitmap(SmallTmp, BigTmp, CountImage, Accuracy, Deviation, CountAttempts, FonColor, true));
                    }
                    // Запускаем каждый поиск в отдельном потоке
                    for (i = 0; i < num; ++i)
                        t[i].Start();
                    // Blocks until every fragment search has finished; an exception from any task
                    // surfaces here as an AggregateException.
                    Task.WaitAll(t);
                    // Собираем полученные данные
                    var taskIndex = 0;
                    while (taskIndex < num)
                    {
                        // Result is read only after WaitAll, so it does not block. A null result
                        // from a rejected argument inside a search is treated like an empty one.
                        var partResult = t[taskIndex].Result;
                        if (partResult == null || partResult.Count == 0) {
                        }
                        else {
                            for (int k = 0; k < partResult.Count; k++)
                            {
                                // Прибавляем начальную точку расположения каждого из полученных результатов
                                var tmpPoint = (Point)partResult[k]["Location"];
                                // Fragment searches report coordinates relative to the fragment,
                                // so each point is shifted by the fragment's top-left in the big
                                // image. Point is a value type, so the unboxed copy is changed and
                                // then stored back. Example: a hit at (3, 7) in a fragment
                                // starting at (95, 0) becomes (98, 7).
                                tmpPoint.Offset(partRects[taskIndex].X, partRects[taskIndex].Y);
                                partResult[k]["Location"] = tmpPoint;
                                // SearchBitmap omits FirstPixel for a 1x1 template, and the
                                // Hashtable indexer returns null for a missing key, so only a
                                // present value is shifted.
                                if (partResult[k]["FirstPixel"] != null)
                                {
                                    tmpPoint = (Point)partResult[k]["FirstPixel"];
                                    tmpPoint.Offset(partRects[taskIndex].X, partRects[taskIndex].Y);
                                    partResult[k]["FirstPixel"] = tmpPoint;
                                }
                            }
                            // Сохраняем полученные результаты
                            if (resultList.Count == 0)
                            {
                                // The first fragment with hits is copied whole, and later
                                // fragments pass through the duplicate filter.
                                for (var k = 0; k < partResult.Count; k++)
                                    resultList.Add(partResult[k]);
                            }
                            else
                            {
                                // Fragments overlap, so a template lying in an overlap is found in
                                // both and gives the same whole-image Location. Except keeps
                                // Locations not already in resultList and removes repeats among
                                // the new ones. For each kept point, the first hit in partResult
                                // with that Location is added. An earlier fragment therefore wins,
                                // and its Accuracy and FirstPixel are the ones kept.
                                List<Point> savedPoints = new List<Point>();
                                List<Point> newPoints = new List<Point>();
                                for (int k = 0; k < resultList.Count; k++)
                                    savedPoints.Add((Point)resultList[k]["Location"]);
                                for (int k = 0; k < partResult.Count; k++)
                                    newPoints.Add((Point)partResult[k]["Location"]);
                                IEnumerable<Point> uniquePoints = newPoints.Except(savedPoints);
                                foreach (Point tmp in uniquePoints)
                                {
                                    for (int k = 0; k < partResult.Count; k++)
                                    {
                                        Point curP = (Point)partResult[k]["Location"];
                                        if (curP.Equals(tmp))
                                        {
                                            resultList.Add(partResult[k]);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        ++taskIndex;
                    }
                    // Disposes the fragments cut by SplitImage; the per-task copies were already
                    // disposed by the searches.
                    for (int k = 0; k < num; ++k)
                    {
                        t[k].Dispose();
                        bitmapParts[k]?.Dispose();
                    }

                    // Each fragment search applied CountImage on its own, so the merged list can
                    // hold more hits. It is cut to the first CountImage in fragment order, and 0
                    // or less returns everything.
                    return CountImage > 0 ? resultList.Take(CountImage).ToList() : resultList;
                }
            }
        }

        /// <summary>
        /// Разделение изображения
        /// </summary>
        /// <param name="Scr">Изображение, которое делим</param>
        /// <param name="SizeImg">Размеры фрагментов которые отправляем на сравнение</param>
        /// <param name="ListBitmap">Новый список для полученных фрагментов</param>
        /// <param name="ListRectangle">Новый список для координат полученных фрагментов</param>
        /// <param name="CountThread">Необходимое количество фрагментов</param>
        static void SplitImage(Bitmap Scr, Size SizeImg, List<Bitmap> ListBitmap, List<Rectangle> ListRectangle, int CountThread)
        {
            // исходные размеры составного изображения
            int SourceWidth = Scr.Width;
            // Tries piece counts 10, 8, 6, 4 and 2 in that order. A block is entered when
            // CountThread is at least its piece count, or once an earlier entered block found no
            // fitting layout and set minOshError to false. Example: CountThread 7 skips the 10 and
            // 8 blocks and tries 6. If no 6-piece arrangement fits, the 4 and then the 2 block are
            // tried. If nothing fits, the lists stay empty.
            int SourceHeigth = Scr.Height;
            // будем итеративно уменьшать количество фрагментов если не выходим на минООшибку
            bool minOshError = true;
            // Запас
            Size OverlapSize = new Size(SizeImg.Width / 2, SizeImg.Height / 2);
            // Если нечётные
            if (SizeImg.Width % 2 != 0)
            	OverlapSize.Width = (int)Math.Ceiling((SizeImg.Width / 2f));
            // With the even case above, OverlapSize becomes half the template size rounded up: 10
            // gives 5 and 11 gives 6. Twice the overlap is therefore at least the template size,
            // which the fragment borders rely on.
            if (SizeImg.Height % 2 != 0)
            	OverlapSize.Height = (int)Math.Ceiling((SizeImg.Height / 2f));

            // Inside each block, a strip along the width is tried first, then a strip along the
            // height, then a grid with more columns than rows, then one with more rows than
            // columns.
            if ((CountThread >= 10) || !(minOshError)) // 1-ый вариант деления изображения - на 10 кусков
            {
            	// Разделение на 10 кусков только по длине или ширине
            	if (SourceWidth >= (SizeImg.Width * 10))
            	{
            		// The first piece spans 0 to StepX + overlap. Each inner piece starts overlap
            		// before its step point and is StepX + template width wide, and the last piece
            		// runs to the right edge. Example with template width 10 (overlap 5) and StepX
            		// 100: piece 0 covers x 0..104 and piece 1 covers 95..204. Left positions
            		// 0..95 fit in piece 0 and 95..195 in piece 1. The shared position 95 is
            		// merged away by the caller.
            		int StepX = SourceWidth / 10;
            		// Requiring SourceWidth of at least ten template widths makes StepX at least
            		// the template width. That keeps every inner piece inside the image, so Clone
            		// receives a valid rectangle.
            		Point[] points = new Point[10];
            		for (int i = 0; i < 10; i++)
            			points[i] = new Point(i * StepX, 0);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, 0), new Size(StepX + OverlapSize.Width, SourceHeigth)),
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[2].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[4].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[6].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[7].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[8].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[9].X - OverlapSize.Width, 0), new Size(SourceWidth - points[9].X + OverlapSize.Width, SourceHeigth))
            		};
            		// Rectangles and clones are added in the same order, so the caller pairs them
            		// by index. Clone keeps the source pixel format, so the fragments pass the
            		// format checks of the searches.
            		for (var i = 0; i < 10; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else if (SourceHeigth >= (SizeImg.Height * 10))
            	{
            		// Same scheme applied to rows: the first piece is StepY + overlap tall, inner
            		// pieces are StepY + template height tall, and the last reaches the bottom
            		// edge.
            		int StepY = SourceHeigth / 10;
            		Point[] points = new Point[10];
            		for (int i = 0; i < 10; i++)
            			points[i] = new Point(0, i * StepY);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(0, points[0].Y), new Size(SourceWidth, StepY + OverlapSize.Height)),
            			new Rectangle(new Point(0, points[1].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[2].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[3].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[4].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[5].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[6].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[7].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[8].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[9].Y - OverlapSize.Height), new Size(SourceWidth, SourceHeigth - points[9].Y + OverlapSize.Height))
            		};
            		for (var i = 0; i < 10; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	// Разделение на 5 кусков
            	if ((SourceWidth >= (SizeImg.Width * 5)) && !(SourceHeigth < (SizeImg.Height * 2)))
            	{
            		// Grid of 5 columns by 2 rows. Horizontal borders follow the strip scheme.
            		// Vertically, the top row ends at StepY + overlap and the bottom row starts
            		// overlap above StepY and runs to the bottom edge, so positions around the
            		// middle line fit in one of the two rows.
            		int StepX = SourceWidth / 5;
            		int StepY = SourceHeigth / 2;
            		Point[] points = {
            			new Point(0, 0), //1  // 1 вариант выбора
            			new Point(StepX, 0), //2
            			new Point(2 * StepX, 0), //3
            			new Point(3 * StepX, 0), //4
            			new Point(4 * StepX, 0), //5
            			new Point(0, StepY), //6
            			new Point(StepX, StepY), //7
            			new Point(2 * StepX, StepY), //8
            			new Point(3 * StepX, StepY), //9
            			new Point(4 * StepX, StepY) //10
            		};
            		// Rectangles follow the order of points: top row left to right, then bottom
            		// row.
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, StepY + OverlapSize.Height)), //1 Левый верхний
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(StepX + SizeImg.Width, StepY + OverlapSize.Height)), //2 Вторая верхняя
            			new Rectangle(new Point(points[2].X - OverlapSize.Width, points[2].Y), new Size(StepX + SizeImg.Width, StepY + OverlapSize.Height)), //3 Третья верхняя
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, points[3].Y), new Size(StepX + SizeImg.Width, StepY + OverlapSize.Height)), //4 Четвёртая верхняя
            			new Rectangle(new Point(points[4].X - OverlapSize.Width, points[4].Y), new Size(SourceWidth - points[4].X + OverlapSize.Width, StepY + OverlapSize.Height)), //5 Правый верхний
            			new Rectangle(new Point(points[5].X, points[5].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, SourceHeigth - points[5].Y + OverlapSize.Height)), //6 Левый нижний
            			new Rectangle(new Point(points[6].X - OverlapSize.Width, points[6].Y - OverlapSize.Height), new Size(StepX + SizeImg.Width, SourceHeigth - points[6].Y + OverlapSize.Height)), //7 Вторая нижняя
            			new Rectangle(new Point(points[7].X - OverlapSize.Width, points[7].Y - OverlapSize.Height), new Size(StepX + SizeImg.Width, SourceHeigth - points[7].Y + OverlapSize.Height)), //8 Третья нижняя
            			new Rectangle(new Point(points[8].X - OverlapSize.Width, points[8].Y - OverlapSize.Height), new Size(StepX + SizeImg.Width, SourceHeigth - points[8].Y + OverlapSize.Height)), //9 Четвёртая нижняя
            			new Rectangle(new Point(points[9].X - OverlapSize.Width, points[9].Y - OverlapSize.Height), new Size(SourceWidth - points[9].X + OverlapSize.Width, SourceHeigth - points[9].Y + OverlapSize.Height)) //10 Правый нижний
            		};
            		for (var i = 0; i < 10; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else if ((SourceWidth >= (SizeImg.Width * 2)) && !(SourceHeigth < (SizeImg.Height * 5)))
            	{
            		// Transposed grid of 2 columns by 5 rows. Inner rows are StepY + template
            		// height tall, and each right-column piece reaches the right edge.
            		int StepX = SourceWidth / 2;
            		int StepY = SourceHeigth / 5;
            		Point[] points = {
            			new Point(0, 0), // 2 вариант выбора
            			new Point(StepX, 0),
            			new Point(0, StepY),
            			new Point(StepX, StepY),
            			new Point(0, 2 * StepY),
            			new Point(StepX, 2 * StepY),
            			new Point(0, 3 * StepY),
            			new Point(StepX, 3 * StepY),
            			new Point(0, 4 * StepY),
            			new Point(StepX, 4 * StepY)
            		};
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, StepY + OverlapSize.Height)), //1 Левый первый
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(SourceWidth - points[1].X + OverlapSize.Width, StepY + OverlapSize.Height)), //2 Правый первый
            			new Rectangle(new Point(points[2].X, points[2].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, StepY + SizeImg.Height)), //3 Левый второй
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, points[3].Y - OverlapSize.Height), new Size(SourceWidth - points[3].X + OverlapSize.Width, StepY + SizeImg.Height)), //4 Правый второй
            			new Rectangle(new Point(points[4].X, points[4].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, StepY + SizeImg.Height)), //5 Левый третий
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, points[5].Y - OverlapSize.Height), new Size(SourceWidth - points[5].X + OverlapSize.Width, StepY + SizeImg.Height)), //6 Правый третий
            			new Rectangle(new Point(points[6].X, points[6].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, StepY + SizeImg.Height)), //7 Левый четвёртый
            			new Rectangle(new Point(points[7].X - OverlapSize.Width, points[7].Y - OverlapSize.Height), new Size(SourceWidth - points[7].X + OverlapSize.Width, StepY + SizeImg.Height)), //8 Правый четвёртый
            			new Rectangle(new Point(points[8].X, points[8].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, SourceHeigth - points[8].Y + OverlapSize.Height)), //9 Левый пятый
            			new Rectangle(new Point(points[9].X - OverlapSize.Width, points[9].Y - OverlapSize.Height), new Size(SourceWidth - points[9].X + OverlapSize.Width, SourceHeigth - points[9].Y + OverlapSize.Height)) //10 Правый пятый
            		};
            		for (var i = 0; i < 10; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else
            		minOshError = false;
            }
            // Same four arrangements as the 10-piece block, with 8 strips or a 4 by 2 or 2 by 4
            // grid.
            if ((CountThread >= 8) || !(minOshError)) // 2-ой вариант деления изображения - на 8 кусков
            {
            	// 1. Разделение на 8 кусков только по длине или ширине
            	if (SourceWidth >= (SizeImg.Width * 8))
            	{
            		int StepX = SourceWidth / 8;
            		Point[] points = new Point[8];
            		for (int i = 0; i < 8; i++)
            			points[i] = new Point(i * StepX, 0);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, 0), new Size(StepX + OverlapSize.Width, SourceHeigth)),
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[2].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[4].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[6].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[7].X - OverlapSize.Width, 0), new Size(SourceWidth - points[7].X + OverlapSize.Width, SourceHeigth))
            		};
            		for (var i = 0; i < 8; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else if (SourceHeigth >= (SizeImg.Height * 8))
            	{
            		int StepY = SourceHeigth / 8;
            		Point[] points = new Point[8];
            		for (int i = 0; i < 8; i++)
            			points[i] = new Point(0, i * StepY);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(0, points[0].Y), new Size(SourceWidth, StepY + OverlapSize.Height)),
            			new Rectangle(new Point(0, points[1].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[2].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[3].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[4].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[5].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[6].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[7].Y - OverlapSize.Height), new Size(SourceWidth, SourceHeigth - points[7].Y + OverlapSize.Height))
            		};
            		for (var i = 0; i < 8; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	// 2. Разделение на 4 куска
            	if ((SourceWidth >= (SizeImg.Width * 4)) && !(SourceHeigth < (SizeImg.Height * 2)))
            	{
            		int StepX = SourceWidth / 4;
            		int StepY = SourceHeigth / 2;
            		Point[] points = {
            			new Point(0, 0), // 1 вариант выбора
            			new Point(StepX, 0),
            			new Point(2 * StepX, 0),
            			new Point(3 * StepX, 0),
            			new Point(0, StepY),
            			new Point(StepX, StepY),
            			new Point(2 * StepX, StepY),
            			new Point(3 * StepX, StepY)
            		};
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, StepY + OverlapSize.Height)), //1 Левый верхний
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(StepX + SizeImg.Width, StepY + OverlapSize.Height)), //2 Вторая верхняя
            			new Rectangle(new Point(points[2].X - OverlapSize.Width, points[2].Y), new Size(StepX + SizeImg.Width, StepY + OverlapSize.Height)), //3 Третья верхняя
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, points[3].Y), new Size(SourceWidth - points[3].X + OverlapSize.Width, StepY + OverlapSize.Height)), //4 Правый верхний
            			new Rectangle(new Point(points[4].X, points[4].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, SourceHeigth - points[4].Y + OverlapSize.Height)), //5 Левый нижний
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, points[5].Y - OverlapSize.Height), new Size(StepX + SizeImg.Width, SourceHeigth - points[5].Y + OverlapSize.Height)), //6 Вторая нижняя
            			new Rectangle(new Point(points[6].X - OverlapSize.Width, points[6].Y - OverlapSize.Height), new Size(StepX + SizeImg.Width, SourceHeigth - points[6].Y + OverlapSize.Height)), //7 Третья нижняя
            			new Rectangle(new Point(points[7].X - OverlapSize.Width, points[7].Y - OverlapSize.Height), new Size(SourceWidth - points[7].X + OverlapSize.Width, SourceHeigth - points[7].Y + OverlapSize.Height)) //8 Правый нижний
            		};
            		for (var i = 0; i < 8; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else if ((SourceWidth >= (SizeImg.Width * 2)) && !(SourceHeigth < (SizeImg.Height * 4)))
            	{
            		int StepX = SourceWidth / 2;
            		int StepY = SourceHeigth / 4;
            		Point[] points = {
            			new Point(0, 0), // 2 вариант выбора
            			new Point(StepX, 0),
            			new Point(0, StepY),
            			new Point(StepX, StepY),
            			new Point(0, 2 * StepY),
            			new Point(StepX, 2 * StepY),
            			new Point(0, 3 * StepY),
            			new Point(StepX, 3 * StepY)
            		};
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, StepY + OverlapSize.Height)), //1 Левый первый
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(SourceWidth - points[1].X + OverlapSize.Width, StepY + OverlapSize.Height)), //2 Правый первый
            			new Rectangle(new Point(points[2].X, points[2].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, StepY + SizeImg.Height)), //3 Левый второй
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, points[3].Y - OverlapSize.Height), new Size(SourceWidth - points[3].X + OverlapSize.Width, StepY + SizeImg.Height)), //4 Правый второй
            			new Rectangle(new Point(points[4].X, points[4].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, StepY + SizeImg.Height)), //5 Левый третий
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, points[5].Y - OverlapSize.Height), new Size(SourceWidth - points[5].X + OverlapSize.Width, StepY + SizeImg.Height)), //6 Правый третий
            			new Rectangle(new Point(points[6].X, points[6].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, SourceHeigth - points[6].Y + OverlapSize.Height)), //7 Левый четвёртый
            			new Rectangle(new Point(points[7].X - OverlapSize.Width, points[7].Y - OverlapSize.Height), new Size(SourceWidth - points[7].X + OverlapSize.Width, SourceHeigth - points[7].Y + OverlapSize.Height)) //8 Правый четвёртый
            		};
            		for (var i = 0; i < 8; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else
            		minOshError = false;
            }
            // Same four arrangements with 6 strips or a 3 by 2 or 2 by 3 grid.
            if ((CountThread >= 6) || !(minOshError)) // 3-ий вариант деления изображения - на 6 кусков
            {
            	// 1. Разделение на 6 кусков только по длине или ширине
            	if (SourceWidth >= (SizeImg.Width * 6))
            	{
            		int StepX = SourceWidth / 6;
            		Point[] points = new Point[6];
            		for (int i = 0; i < 6; i++)
            			points[i] = new Point(i * StepX, 0);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, 0), new Size(StepX + OverlapSize.Width, SourceHeigth)),
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[2].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[4].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, 0), new Size(SourceWidth - points[5].X + OverlapSize.Width, SourceHeigth))
            		};
            		for (var i = 0; i < 6; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else if (SourceHeigth >= (SizeImg.Height * 6))
            	{
            		int StepY = SourceHeigth / 6;
            		Point[] points = new Point[6];
            		for (int i = 0; i < 6; i++)
            			points[i] = new Point(0, i * StepY);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(0, points[0].Y), new Size(SourceWidth, StepY + OverlapSize.Height)),
            			new Rectangle(new Point(0, points[1].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[2].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[3].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[4].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[5].Y - OverlapSize.Height), new Size(SourceWidth, SourceHeigth - points[5].Y + OverlapSize.Height))
            		};
            		for (var i = 0; i < 6; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	// 2. Разделение на 3 куска
            	if ((SourceWidth >= (SizeImg.Width * 3)) && !(SourceHeigth < (SizeImg.Height * 2)))
            	{
            		int StepX = SourceWidth / 3;
            		int StepY = SourceHeigth / 2;
            		Point[] points = {
            			new Point(0, 0), // 1 вариант выбора
            			new Point(StepX, 0),
            			new Point(2 * StepX, 0),
            			new Point(0, StepY),
            			new Point(StepX, StepY),
            			new Point(2 * StepX, StepY),
            		};
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, StepY + OverlapSize.Height)), //1 Левый верхний
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(StepX + SizeImg.Width, StepY + OverlapSize.Height)), //2 Центральный верхний
            			new Rectangle(new Point(points[2].X - OverlapSize.Width, points[2].Y), new Size(SourceWidth - points[2].X + OverlapSize.Width, StepY + OverlapSize.Height)), //3 Правый верхний
            			new Rectangle(new Point(points[3].X, points[3].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, SourceHeigth - points[3].Y + OverlapSize.Height)), //4 Левый нижний
            			new Rectangle(new Point(points[4].X - OverlapSize.Width, points[4].Y - OverlapSize.Height), new Size(StepX + SizeImg.Width, SourceHeigth - points[4].Y + OverlapSize.Height)), //5 Центральный нижний
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, points[5].Y - OverlapSize.Height), new Size(SourceWidth - points[5].X + OverlapSize.Width, SourceHeigth - points[5].Y + OverlapSize.Height)) //6 Правый нижний
            		};
            		for (var i = 0; i < 6; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else if ((SourceWidth >= (SizeImg.Width * 2)) && !(SourceHeigth < (SizeImg.Height * 3)))
            	{
            		int StepX = SourceWidth / 2;
            		int StepY = SourceHeigth / 3;
            		Point[] points = {
            			new Point(0, 0), // 2 вариант выбора
            			new Point(StepX, 0),
            			new Point(0, StepY),
            			new Point(StepX, StepY),
            			new Point(0, 2 * StepY),
            			new Point(StepX, 2 * StepY)
            		};
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, StepY + OverlapSize.Height)), //1 Левый первый
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(SourceWidth - points[1].X + OverlapSize.Width, StepY + OverlapSize.Height)), //2 Правый первый
            			new Rectangle(new Point(points[2].X, points[2].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, StepY + SizeImg.Height)), //3 Левый второй
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, points[3].Y - OverlapSize.Height), new Size(SourceWidth - points[3].X + OverlapSize.Width, StepY + SizeImg.Height)), //4 Правый второй
            			new Rectangle(new Point(points[4].X, points[4].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, SourceHeigth - points[4].Y + OverlapSize.Height)), //5 Левый третий
            			new Rectangle(new Point(points[5].X - OverlapSize.Width, points[5].Y - OverlapSize.Height), new Size(SourceWidth - points[5].X + OverlapSize.Width, SourceHeigth - points[5].Y + OverlapSize.Height)) //6 Правый третий
            		};
            		for (var i = 0; i < 6; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else
            		minOshError = false;
            }
            // 4 strips, or a 2 by 2 grid that needs only twice the template size in each
            // direction.
            if ((CountThread >= 4) || !(minOshError)) // 4-ый вариант деления изображения - на 4 куска
            {
            	// 1. Разделение на 4 куска только по длине или ширине
            	if (SourceWidth >= (SizeImg.Width * 4))
            	{
            		int StepX = SourceWidth / 4;
            		Point[] points = new Point[4];
            		for (int i = 0; i < 4; i++)
            			points[i] = new Point(i * StepX, 0);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, 0), new Size(StepX + OverlapSize.Width, SourceHeigth)),
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[2].X - OverlapSize.Width, 0), new Size(StepX + SizeImg.Width, SourceHeigth)),
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, 0), new Size(SourceWidth - points[3].X + OverlapSize.Width, SourceHeigth))
            		};
            		for (var i = 0; i < 4; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else if (SourceHeigth >= (SizeImg.Height * 4))
            	{
            		int StepY = SourceHeigth / 4;
            		Point[] points = new Point[4];
            		for (int i = 0; i < 4; i++)
            			points[i] = new Point(0, i * StepY);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(0, points[0].Y), new Size(SourceWidth, StepY + OverlapSize.Height)),
            			new Rectangle(new Point(0, points[1].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[2].Y - OverlapSize.Height), new Size(SourceWidth, StepY + SizeImg.Height)),
            			new Rectangle(new Point(0, points[3].Y - OverlapSize.Height), new Size(SourceWidth, SourceHeigth - points[3].Y + OverlapSize.Height))
            		};
            		for (var i = 0; i < 4; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	// 2. Разделение на 4 куска
            	if ((SourceWidth >= (SizeImg.Width * 2)) && !(SourceHeigth < (SizeImg.Height * 2)))
            	{
            		int StepX = SourceWidth / 2;
            		int StepY = SourceHeigth / 2;
            		Point[] points = {
            			new Point(0, 0), // 1 вариант выбора
            			new Point(StepX, 0),
            			new Point(0, StepY),
            			new Point(StepX, StepY)
            		};
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, StepY + OverlapSize.Height)), //1 Левый верхний
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(SourceWidth - points[1].X + OverlapSize.Width, StepY + OverlapSize.Height)), //2 Правый верхний
            			new Rectangle(new Point(points[2].X, points[2].Y - OverlapSize.Height), new Size(StepX + OverlapSize.Width, SourceHeigth - points[2].Y + OverlapSize.Height)), //3 Левый нижний
            			new Rectangle(new Point(points[3].X - OverlapSize.Width, points[3].Y - OverlapSize.Height), new Size(SourceWidth - points[3].X + OverlapSize.Width, SourceHeigth - points[3].Y + OverlapSize.Height)) //4 Правый нижний
            		};
            		for (var i = 0; i < 4; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            		return;
            	}
            	else
            		minOshError = false;
            }
            // Two halves, side by side when the width holds two templates, otherwise stacked. This
            // block has no fallback after it, so when neither fits the lists are left empty.
            if ((CountThread >= 2) || !(minOshError)) // 5-ый вариант деления изображения - на 2 куска
            {
            	// Разделение на 2 куска только по длине или ширине
            	if (SourceWidth >= (SizeImg.Width * 2))
            	{
            		int StepX = SourceWidth / 2;
            		Point[] points = new Point[4];
            		points[0] = new Point(0, 0);
            		points[1] = new Point(StepX, 0);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(StepX + OverlapSize.Width, SourceHeigth)),
            			new Rectangle(new Point(points[1].X - OverlapSize.Width, points[1].Y), new Size(SourceWidth - points[1].X + OverlapSize.Width, SourceHeigth))
            		};
            		for (var i = 0; i < 2; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            	}
            	else if (SourceHeigth >= (SizeImg.Height * 2))
            	{
            		int StepY = SourceHeigth / 2;
            		Point[] points = new Point[4];
            		points[0] = new Point(0, 0);
            		points[1] = new Point(0, StepY);
            		// А нижу создаём фрагменты разделённого изображения
            		Rectangle[] rects = {
            			new Rectangle(new Point(points[0].X, points[0].Y), new Size(SourceWidth, StepY + OverlapSize.Height)),
            			new Rectangle(new Point(points[1].X, points[1].Y - OverlapSize.Height), new Size(SourceWidth, SourceHeigth - points[1].Y + OverlapSize.Height))
            		};
            		for (var i = 0; i < 2; i++)
            		{
            			ListRectangle.Add(rects[i]);
            			ListBitmap.Add(Scr.Clone(rects[i], Scr.PixelFormat));
            		}
            	}
            }
        }

        /// <summary>
        /// Поиск заданного рисунка в списке.
        /// Ищет изображение на изображении
        /// </summary>
        /// <param name="Small">Искомое изображение</param>
        /// <param name="Big">Изображение, на котором ищем</param>
        /// <param name="CountImage">Количество искомых изображений (результатов поиска)</param>
        /// <param name="Accuracy">Точность</param>
        /// <param name="Deviation">Отклонение от цвета</param>
        /// <param name="CountAttempts">Процент должного прохождения</param>
        /// <param name="FonColor">Цвет фона для игнорирования (-1 нет фона)</param>
        /// <returns>Возвращает список результатов</returns>
        public static List<Hashtable> FindBitmap(Bitmap Small, Bitmap Big, int CountImage, int Accuracy, int Deviation, int CountAttempts, int FonColor, bool DisposeBitmapBig = false)
        {
            // Результаты поиска
            List<Coordinates> lastCordList = new List<Coordinates>();
            // Проверка поиска изображения
            if (Small.PixelFormat != PixelFormat.Format32bppRgb && !(Small.PixelFormat == PixelFormat.Format32bppArgb))
            {
            	// Both images must be 32-bit, because the copied byte arrays are read as four
            	// bytes per pixel.
            	Console.WriteLine("Искомое изображение должно быть 32 бита");
            	return null;
            }
            // Проверка поиска изображения
            else if (Big.PixelFormat != PixelFormat.Format32bppRgb && !(Big.PixelFormat == PixelFormat.Format32bppArgb))
            {
            	Console.WriteLine("Изображение, на котором искать, должно быть 32 бита");
            	return null;
            }
            // Против краша
            else if (Big.Width < Small.Width || Big.Height < Small.Height)
            {
            	Console.WriteLine("Изображение, на котором искать, меньше искомого");
            	return null;
            }
            // Проверка неверных значений
            else if (Accuracy <= 0 || Accuracy > 100)
            {
            	Console.WriteLine("Accuracy должно быть от 0 до 100");
            	return null;
            }
            else if (Deviation < 0 || Deviation > 255)
            {
            	Console.WriteLine("Deviation должно быть от 0 до 255");
            	return null;
            }
            else
            {
                // Anchor-based search on copied pixel arrays. Chosen template pixels (anchors) are
                // tried in turn. Wherever a big-image pixel matches an anchor, the template is
                // placed so that anchor sits on it, and every non-background template pixel is
                // compared. Placements reaching smallSize matches become results, are merged with
                // nearby earlier results, and are sorted row by row.
                Rectangle smallRect = new Rectangle(0, 0, Small.Width, Small.Height);
                Rectangle bigRect = new Rectangle(0, 0, Big.Width, Big.Height);
                BitmapData smallData = Small.LockBits(smallRect, ImageLockMode.ReadWrite, Small.PixelFormat);
                IntPtr smallPtr = smallData.Scan0;
                // The buffers are copied into managed arrays and unlocked at once, so the search
                // works on byte[] indexes. 32-bit rows carry no padding, which is why pixel index
                // p is read at byte p * 4 throughout.
                int smallBytes = Math.Abs(smallData.Stride) * Small.Height;
                byte[] rgbValues = new byte[smallBytes];
                Marshal.Copy(smallPtr, rgbValues, 0, smallBytes);
                Small.UnlockBits(smallData);
                // Для изображения, на котором ищем
                BitmapData bigData = Big.LockBits(bigRect, ImageLockMode.ReadWrite, Big.PixelFormat);
                IntPtr bigPtr = bigData.Scan0;
                int bigBytes = Math.Abs(bigData.Stride) * Big.Height;
                byte[] bigRgbValues = new byte[bigBytes];
                Marshal.Copy(bigPtr, bigRgbValues, 0, bigBytes);
                Big.UnlockBits(bigData);
                // Pixel positions are handled as linear indexes (row * width + column) in both
                // images.
                int bigLength = Big.Width * Big.Height;
                int smallLength = Small.Width * Small.Height;
                int smallw = Small.Width;
                int smallh = Small.Height;
                int bigWidth = Big.Width;
                int ignoreCount = 0;
                // FonColor is a Win32 colour with red in the low byte, green next and blue above
                // that, while pixel bytes are stored B, G, R, A. The tests therefore pair byte +2
                // with red, +1 with green and +0 with blue, and alpha is not compared.
                if (FonColor > -1)
                {
                    for (int pixel = 0; pixel < smallLength; pixel++)
                    {
                        if (rgbValues[pixel * 4 + 2] == (FonColor & 255) && rgbValues[pixel * 4 + 1] == ((FonColor >> 8) & 255) && rgbValues[pixel * 4] == (FonColor >> 16)) ++ignoreCount;
                    }
                }
                // Matched pixels a placement needs. Example: 100 template pixels, 20 of them
                // background, and Accuracy 90 give (100 - 20) * 90 / 100 = 72.
                int smallSize = (smallw * smallh - ignoreCount) * Accuracy / 100;
                // Each OffSet pairs a template pixel index with Delta, the linear distance in the
                // big image from the template's top-left to that pixel. Example: big width 1000,
                // template width 10 and template pixel 23 (row 2, column 3) give Delta 3 + 2 *
                // 1000 = 2003.
                List<OffSet> allOffsets = new List<OffSet>();
                List<OffSet> offsets = new List<OffSet>();
                int i = 0;
                while (i < smallLength)
                {
                    // Background pixels get no OffSet, so they never serve as anchors.
                    if (FonColor > -1 && rgbValues[i * 4 + 2] == (FonColor & 255) && rgbValues[i * 4 + 1] == ((FonColor >> 8) & 255) && rgbValues[i * 4] == (FonColor >> 16)) {
                    }
                    else allOffsets.Add(new OffSet(((i % smallw) + ((i / smallw) * bigWidth)), i));
                    ++i;
                }
                // tmpD stays 1 when every candidate is an anchor, and the early exit in the anchor
                // loop tests for that value.
                float tmpD = 1f;
                int listLenght;
                // Если надо разбить на попытки
                if (CountAttempts == 0 || CountAttempts > (listLenght = allOffsets.Count))
                {
                    // CountAttempts of 0, or more than there are candidates, makes every
                    // non-background template pixel an anchor.
                    for (int k = 0; k < allOffsets.Count; ++k)
                        offsets.Add(new OffSet(allOffsets[k].Delta, allOffsets[k].index));
                }
                else
                {
                    // Otherwise anchors are spread evenly and the first candidate is skipped.
                    // Example: 100 candidates and CountAttempts 4 give tmpD 20 and anchors at
                    // candidate positions 20, 40, 60 and 80. A placement is examined only if at
                    // least one anchor matches there.
                    tmpD = allOffsets.Count / (float)(CountAttempts + 1);
                    float nextD;
                    for (nextD = tmpD; nextD < allOffsets.Count; nextD += tmpD)
                        offsets.Add(new OffSet(allOffsets[(int)nextD].Delta, allOffsets[(int)nextD].index));
                }
                allOffsets.Clear();
                // Дельта из массива для сортировки найденных координат
                listLenght = offsets.Count;
                i = 0;
                int smallIndex;
                // Loop over anchors. When every pixel is an anchor, a placement not yet examined
                // must have failed every earlier anchor. After i anchors it can therefore match at
                // most smallLength - i - ignoreCount pixels. Once that drops below smallSize, no
                // new result is possible and the loop ends.
                while (i < listLenght)
                {
                    // Проверка, вместит ли список искомое значение
                    if (tmpD == 1f && smallLength - i - ignoreCount < smallSize)
                    {
                        break;
                    }
                    // Координата в списке
                    smallIndex = offsets[i].index;
                    // Проходим по все картинку
                    int bigIndex = 0;
                    // Every big pixel is tried as the landing spot of the current anchor; bigIndex
                    // - delta is then the linear index of the template's top-left.
                    while (bigIndex < bigLength)
                    {
                        // дельта для формирования позиции совпавшего рисунка
                        int delta = offsets[i].Delta;
                        // Если по адресу того, где начали совпадать цвета первого и второго изображения
                        if (rgbValues[smallIndex * 4 + 2] - Deviation <= bigRgbValues[bigIndex * 4 + 2] && rgbValues[smallIndex * 4 + 2] + Deviation >= bigRgbValues[bigIndex * 4 + 2] && rgbValues[smallIndex * 4 + 1] - Deviation <= bigRgbValues[bigIndex * 4 + 1] && rgbValues[smallIndex * 4 + 1] + Deviation >= bigRgbValues[bigIndex * 4 + 1] && rgbValues[smallIndex * 4] - Deviation <= bigRgbValues[bigIndex * 4] && !(rgbValues[smallIndex * 4] + Deviation < bigRgbValues[bigIndex * 4]))
                        {
                            // Считаем, что не подошло
                            bool flag = true;
                            // ct receives the big-image index of the first matched template pixel,
                            // reported as FirstPixel, and tolelanceP counts matched pixels.
                            int ct = 0;
                            int tolelanceP = 0;
                            // Идём по всему изображению
                            int j = 0;
                            // Full comparison of the template at this placement, in template pixel
                            // order, skipping the background colour.
                            while (j < smallLength)
                            {
                                // Если задан игнорируемый цвет и текущий пиксел имеет этот цвет
                                if (FonColor > -1 && rgbValues[j * 4 + 2] + (rgbValues[j * 4 + 1] << 8) + (rgbValues[j * 4] << 16) == FonColor)
                                {
                                }
                                else
                                {
                                    // Если не вместится нужный объём
                                    if (smallLength - j + tolelanceP < smallSize)
                                    {
                                        // Stops once matching every remaining template pixel could
                                        // still not reach smallSize. The remaining count includes
                                        // background pixels, so the stop may come late but never
                                        // too early.
                                        break;
                                    }
                                    // Maps template pixel j to its big-image index for this
                                    // placement. With linear indexing, a placement near a side
                                    // wraps into the neighbouring row instead of being rejected.
                                    // The bounds check only guards the start and end of the
                                    // buffer.
                                    int bigPos = (j / smallw) * bigWidth + (j % smallw) + bigIndex - delta;
                                    if (bigPos >= 0 && bigPos < bigLength && rgbValues[j * 4 + 2] - Deviation <= bigRgbValues[bigPos * 4 + 2] && rgbValues[j * 4 + 2] + Deviation >= bigRgbValues[bigPos * 4 + 2] && rgbValues[j * 4 + 1] - Deviation <= bigRgbValues[bigPos * 4 + 1] && rgbValues[j * 4 + 1] + Deviation >= bigRgbValues[bigPos * 4 + 1] && rgbValues[j * 4] - Deviation <= bigRgbValues[bigPos * 4] && !(rgbValues[j * 4] + Deviation < bigRgbValues[bigPos * 4]))
                                    {
                                        if (flag)
                                        {
                                            ct = bigPos;
                                            flag = false;
                                        }
                                        ++tolelanceP;
                                    }
                                }
                                ++j;
                            }
                            // A placement with at least smallSize matches is a result.
                            if (!(tolelanceP < smallSize))
                            {
                                // Находим координаты найденного результата
                                Point point = new Point((bigIndex - delta) % bigWidth, (bigIndex - delta) / bigWidth);
                                // Integer division truncates toward zero and % keeps the sign, so
                                // a negative linear index gives a negative X with Y one row too
                                // high. Example: big width 100 and index -3 give (-3, 0), turned
                                // here into (97, -1).
                                if (point.X < 0)
                                {
                                    point.Y += point.X / bigWidth - 1;
                                    point.X += bigWidth;
                                }
                                // If the computed X lies right of the first matched pixel's
                                // column, the linear index wrapped across a row. The template
                                // therefore hangs off the left edge, so X goes negative and Y
                                // moves back down to the row it wrapped from.
                                if (point.X > ct % bigWidth)
                                {
                                    // Example: big width 100, placement index 97 and first match
                                    // at index 102 (column 2). X 97 exceeds 2, so the point
                                    // becomes (-3, 1): the template starts three columns left of
                                    // the image on row 1.
                                    point.X -= bigWidth;
                                    point.Y += 1;
                                }
                                // Результат считается уникальным
                                bool newRes = true;
                                //   Количество уже найденных
                                int curLength = lastCordList.Count;
                                // Two results closer than the template size on both axes count as
                                // the same object. The stored one is replaced only if the new
                                // rounded Accuracy is strictly higher; either way the new one is
                                // not added. Example with a 10x10 template: (50,50) and (58,41)
                                // merge, while (50,50) and (60,50) stay separate.
                                for (int k = 0; k < curLength; ++k)
                                {
                                    // Если найденная точка рядом с уже найденной, то перезаписываем её
                                    if (Math.Abs(point.X - lastCordList[k].Location.X) < smallw && Math.Abs(point.Y - lastCordList[k].Location.Y) < smallh)
                                    {
                                        // Если записываемый результат имеет большую точность, чем тот, что уже записан
                                        if (Math.Round(tolelanceP * 100d / (smallLength - ignoreCount)) > lastCordList[k].Accuracy)
                                        {
                                            // Coordinates is a class, so the list entry is updated
                                            // in place.
                                            lastCordList[k].Location = point;
                                            lastCordList[k].FirstPixel = new Point(ct % bigWidth, ct / bigWidth);
                                            lastCordList[k].Accuracy = (int)Math.Round(tolelanceP * 100d / (smallLength - ignoreCount));
                                        }
                                        newRes = false;
                                        break;
                                    }
                                }
                                // Если найденная точка новая запишем её
                                if (newRes)
                                {
                                    // No new result is added once CountImage is reached (0 means
                                    // no limit), but stored results can still be improved by
                                    // closer matches.
                                    if (CountImage == 0 || lastCordList.Count < CountImage) {
                                    	// Accuracy is the rounded percentage of non-background
                                    	// template pixels matched; 72 of 80 gives 90.
                                    	lastCordList.Add(new Coordinates {
                                    		Location = point,
                                    		FirstPixel = new Point(ct % bigWidth, ct / bigWidth),
                                    		Accuracy = (int)Math.Round(tolelanceP * 100d / (smallLength - ignoreCount))
                                    	});
                                    }
                                }
                            }
                        }
                        ++bigIndex;
                    }
                    // The limit is checked only after the current anchor has scanned the whole big
                    // image.
                    if (CountImage > 0 && CountImage == lastCordList.Count)
                    {
                        break;
                    }
                    ++i;
                }
                // Сортируем
                if (lastCordList.Count > 1)
                    lastCordList.Sort(new ListComparer());
                // Заполняем
                List<Hashtable> finalResult = new List<Hashtable>();
                int lastResLenght = lastCordList.Count;
                for (i = 0; i < lastResLenght; ++i)
                {
                    // Results are turned into the same case-insensitive Hashtable shape that
                    // SearchBitmap returns, with all three keys present.
                    Hashtable result = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
                    {
                        ["Location"] = lastCordList[i].Location,
                        ["Accuracy"] = lastCordList[i].Accuracy,
                        ["FirstPixel"] = lastCordList[i].FirstPixel
                    };
                    finalResult.Add(result);
                }
                // Inputs are disposed only on request; the threaded caller asks for it because it
                // passes private copies.
                if (DisposeBitmapBig)
                {
                	Small.Dispose();
                	Big.Dispose();
                }
                return finalResult;
            }
        }

        /// <summary>
        /// Добавляет точки к найденным заранее (используется для поиска в частях картинки, относительно начальной картинки)
        /// </summary>
        /// <param name="result">Список из точек полученных при поиске в картинке</param>
        /// <param name="StartPos">Добавление координат</param>
        /// <param name="Type">тип точки (0 = Location, 1 = FirstPixel)</param>
        public static void AddStartPos(ref List<Hashtable> result, Point StartPos, int Type)
        {
        	// Shifts one point per result in place by StartPos. Type 0 selects Location and any
        	// other value selects FirstPixel. Point is a value type, so the unboxed copy is offset
        	// and written back. A result lacking the chosen key makes the unboxing cast throw.
        	int LIstLen = result.Count;
        	for(int i = 0; i < LIstLen; i++) {
        		Point pointTmp;
        		// Присваивание текущей точки
        		if(Type == 0)
        			pointTmp = (Point)result[i]["Location"];
        		else
        			pointTmp = (Point)result[i]["FirstPixel"];
        		// Изменение координат 
        		pointTmp.Offset(StartPos);
        		// Возвращение координат
        		if(Type == 0)
        			result[i]["Location"] = pointTmp;
        		else
        			result[i]["FirstPixel"] = pointTmp;
        	}
        }

        /// <summary>
        /// Поиск заданного цвета на изображении
        /// </summary>
        /// <param name="SearchColor">Ищем пиксел с указанным цветом</param>
        /// <param name="Big">Ищем на этом изображении</param>
        /// <param name="Count">Количество результатов</param>
        /// <param name="DeviationR">Отклонение от цвета по RED</param>
        /// <param name="DeviationG">Отклонение от цвета по GREEN</param>
        /// <param name="DeviationB">Отклонение от цвета по BLUE</param>
        /// <returns>Список с результатами</returns>
        public static List<Hashtable> FindColor(Color SearchColor, Bitmap Big, int Count, int DeviationR, int DeviationG, int DeviationB)
        {
        	// Scans a 32-bit image row by row for pixels whose R, G and B each lie within their
        	// own deviation of SearchColor, ignoring alpha. An empty list means no match, while
        	// null means a rejected argument.
        	List<Hashtable> FindList = new List<Hashtable>();
            // Проверка корректного изображения
            if (Big.PixelFormat != PixelFormat.Format32bppRgb && !(Big.PixelFormat == PixelFormat.Format32bppArgb))
            {
                Console.WriteLine("Изображение, на котором искать, должно быть 32 бита");
                return null;
            }
            // Проверка корректных значений
            else if (DeviationR < 0 || DeviationR > 255 || DeviationG < 0 || DeviationG > 255 || DeviationB < 0 || DeviationB > 255)
            {
                Console.WriteLine("Deviation должно быть от 0 до 255");
                return null;
            }
            else
            {
                // Копируем пикселы изображения
                Rectangle rects = new Rectangle(0, 0, Big.Width, Big.Height);
                BitmapData dataImg = Big.LockBits(rects, ImageLockMode.ReadWrite, Big.PixelFormat);
                IntPtr ptr = dataImg.Scan0;
                // The whole buffer is copied to a byte array. With four bytes per pixel and no row
                // padding, pixel i lies at byte i * 4 in B, G, R, A order.
                int LengthList = Math.Abs(dataImg.Stride) * Big.Height;
                byte[] rgbValues = new byte[LengthList];
                Marshal.Copy(ptr, rgbValues, 0, LengthList);
                Big.UnlockBits(dataImg);
                // То, что ищем
                int Lenghtimg = Big.Width * Big.Height;
                int imgWidth = Big.Width;
                // Проверка нужного цвета
                byte red = SearchColor.R;
                byte green = SearchColor.G;
                byte blue = SearchColor.B;
                int countF = 0;
                int i;
                for(i = 0; i < Lenghtimg; i++) {
                	// Each channel passes within its deviation on either side. Example: red 200
                	// with DeviationR 10 accepts 190 through 210, and deviation 0 demands the
                	// exact value.
                	if (red - DeviationR <= rgbValues[i * 4 + 2] && red + DeviationR >= rgbValues[i * 4 + 2] && green - DeviationG <= rgbValues[i * 4 + 1] && green + DeviationG >= rgbValues[i * 4 + 1] && blue - DeviationB <= rgbValues[i * 4] && !(blue + DeviationB < rgbValues[i * 4])) {
                		Hashtable input = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true));
                		input["Location"] = new Point(i % imgWidth, i / imgWidth);
                		// Color holds the pixel as found rather than SearchColor, and the
                		// three-argument FromArgb makes it fully opaque.
                		input["Color"] = Color.FromArgb(rgbValues[i * 4 + 2], rgbValues[i * 4 + 1], rgbValues[i * 4]);
                		FindList.Add(input);
                		countF++;
                		// Count 0 means no limit; otherwise the scan stops at the Count-th hit.
                		if(Count != 0 && countF == Count)
                			break;
                	}
                }
                return FindList;
            }
        }

        /// <summary>
        /// Orders FindBitmap results by row, then by column within a row.
        /// </summary>
        public class ListComparer : IComparer<Coordinates>
        {
        	public int Compare(Coordinates p1, Coordinates p2)
        	{
        		// Each point becomes the key |Y| * 65536 + X. Example: (5, 2) gives 131077 and
        		// (-3, 1) gives 65533, so (-3, 1) sorts first. X keeps its sign, so a point left
        		// of the image sorts before points inside on the same row. Negative Y is ranked by
        		// its absolute value.
        		int offSet1;
        		int offSet2;
        		// Если первая координата пикселя меньше нуля, то берём её по модулю
        		if(p1.Location.Y >= 0)
        			offSet1 = p1.Location.Y << 16;
        		else
        			offSet1 = (0 - p1.Location.Y) << 16;
        		// То же самое касается и второй координаты
        		if(p2.Location.Y >= 0)
        			offSet2 = p2.Location.Y << 16;
        		else
        			offSet2 = (0 - p2.Location.Y) << 16;

        		// Теперь добавляем X первого результата
        		if(p1.Location.X >= 0)
        			offSet1 += p1.Location.X;
        		else
        			offSet1 -= (0 - p1.Location.X);
        		// То же самое сделаем и для второго
        		if(p2.Location.X >= 0)
        			offSet2 += p2.Location.X;
        		else
        			offSet2 -= (0 - p2.Location.X);

        		// Сравнение результатов
        		if (offSet1 > offSet2)
        			return 1;
        		else if (offSet1 < offSet2)
        			return -1;
        		else
        			return 0;
        	}
        }

        // Координаты найденной точки
        /// <summary>
        /// Структура данных для хранения положения точек и точности
        /// </summary>
        public class Coordinates
        {
        	/// <summary>
        	/// Mutable record of one FindBitmap result: Location is the template's top-left,
        	/// FirstPixel the first matched pixel, and Accuracy a rounded percentage.
        	/// </summary>
        	public Point Location;
        	public Point FirstPixel;
        	public int Accuracy;
        }

        // Структура для быстрой сортировки вывода
        /// <summary>
        /// Структура для быстрой сортировки вывода
        /// </summary>
        public struct OffSet
        {
        	/// <summary>
        	/// Linear big-image distance from the template's top-left to the template pixel named
        	/// by index, used to turn an anchor hit back into a placement.
        	/// </summary>
        	public int Delta;
        	public int index;
        	public OffSet(int _Delta, int _index)
        	{
        		Delta = _Delta;
        		index = _index;
        	}
        }
    }
}
