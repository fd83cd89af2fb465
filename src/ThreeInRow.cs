/*
 * Finds and ranks swap moves on a match-three grid held as char[,], where '*' marks a cell that is
 * never swapped, never matched and never moves. FieldMove tries every swap of two neighbours in
 * place and flattens the board with FieldToString into one string per line along each axis. A
 * regex then finds runs of three or more equal items, each scoring move is recorded as a
 * Hashtable, and the swap is undone. With Recursion set, CalcOffset and OffsetItems mark the
 * matched cells, let the rest fall and rescan, adding cascades to the score. FindBestMove picks
 * one recorded move by a numbered criterion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace psClick
{
    /// <summary>
    /// Holds no state; FieldMove changes the caller's array while it searches but puts each swap
    /// back before moving on.
    /// </summary>
    public class ThreeInRow
    {
        /// <summary>
        /// Поиск возможных ходов. Строковый анализ по выражению .*(\w)(\1+).* Данное выражение объединяет все символы подряд идущие в одну сторку
        /// </summary>
        /// <param name="Field">Поле</param>
        /// <param name="Recursion">Флаг расчета двух ходов</param>
        /// <returns></returns>
        public static List<Hashtable> FieldMove(char[,] Field, bool Recursion)
        {
            //Создаем возвращаемый список где храним все возможные ходы
            List<Hashtable> returnData = new List<Hashtable>();

            //Регулярное выражение для объединения всех однотипных элементов подряд идущих
            Regex regex;
            // A run is three or more copies of one character other than '!' (marked), '?'
            // (emptied) and '*', so those cells never score; the single space after each line
            // keeps a run from crossing a line end.
            regex = new Regex(@"([^!?*])\1{2,}");

            //Будем проверять поле только внутри и не будем проверять вылетающие за поле элементы
            //Читать по вертикали и горизонтали
            var Width = Field.GetUpperBound(0);
            // Width and Height are upper bounds, not sizes: a 7x5 array gives 6 and 4. The first
            // loop swaps along the second index, so j stops at Height-1 to keep j+1 in range.
            var Height = Field.GetUpperBound(1);

            //Цикл по ШиринеПоля
            for (int i = 0; i < Width + 1; i++)
            {
                //Цикл по ВысотеПоля-1. Кол-во горинтальных ходов всегда на 1 меньше, чем длин по вертикали
                for (int j = 0; j < Height; j++)
                {
                    //Переменная кол-ва ходящих элементов
                    int TotalItems = 0;

                    //Максимальная кол-во элементов которое встречается в наборах
                    int MaxLen = 0;

                    //Пересечения
                    bool Intersection = false;
                    // A swap touching a '*' cell is skipped before anything changes, so this
                    // continue needs no undo; inside a switch it moves to the next j.
                    switch (Field[i, j], Field[i, j + 1])
                    {
                        case ('*', _):
                        case (_, '*'):
                            continue;
                    }

                    //Выполняем ход
                    (Field[i, j], Field[i, j + 1]) = (Field[i, j + 1], Field[i, j]);
                    // Both strings describe the board after the swap, which is made in Field
                    // itself; the undo comes only after the while loop ends, so leaving the loop
                    // any other way would leave Field changed.
                    var HorisontalString0 = FieldToString(Field, 0);
                    var HorisontalString1 = FieldToString(Field, 1);
                    // Receives the grid points of the first pass's runs only, before any fall, as
                    // (first index, second index).
                    List<Point> Cells = new List<Point>();
                    bool FlagCells = false;

                    //Поиск ключей. Хэлпер для автоматического расчета второго хода когда нужно выбрать 3 элемента подряд
                    Hashtable keysHash = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true));

                    // Without Recursion this runs once; with it, it repeats after each CalcOffset
                    // until a pass finds no run. TotalItems, MaxLen and Intersection live outside
                    // the loop, so cascades add to them.
                    while (true)
                    {
                        var RegexHorisontal0 = regex.Matches(HorisontalString0);
                        var RegexHorisontal1 = regex.Matches(HorisontalString1);

                        // Rebuilt each pass: t0 gets every matched position in HorisontalString0
                        // coordinates, t1 only those from direction-0 runs, t2 only converted
                        // direction-1 runs.
                        var t0 = new List<int>();
                        var t1 = new List<int>();
                        var t2 = new List<int>();

                        //Если горизонталь нашла хоть одно пересечение
                        if (RegexHorisontal0.Count > 0)
                        {
                            for (int ii = 0; ii < RegexHorisontal0.Count; ii++)
                            {
                                //Если нашли количество больше 2х добавляем в общий стек
                                int vl = RegexHorisontal0[ii].Length;
                                for (int jj = 0; jj < vl; jj++)
                                {
                                    // A position in HorisontalString0 is i*(Height+2)+j, the extra
                                    // one being the space after each line.
                                    t0.Add(RegexHorisontal0[ii].Index + jj);
                                    t1.Add(RegexHorisontal0[ii].Index + jj);
                                }
                                TotalItems = TotalItems + RegexHorisontal0[ii].Length;
                                if (RegexHorisontal0[ii].Length > MaxLen) MaxLen = RegexHorisontal0[ii].Length;
                                char kvalue = RegexHorisontal0[ii].Value[0];
                                string k = kvalue.ToString();
                                if (keysHash.ContainsKey(k))
                                    keysHash[k] = (int)keysHash[k] + RegexHorisontal0[ii].Length;
                                else
                                    keysHash.Add(k, RegexHorisontal0[ii].Length);
                            }
                        }
                        if (RegexHorisontal1.Count > 0)
                        {
                            for (int ii = 0; ii < RegexHorisontal1.Count; ii++)
                            {
                                //Если нашли количество больше 2х добавляем в общий стек
                                int vl = RegexHorisontal1[ii].Length;
                                for (int jj = 0; jj < vl; jj++)
                                {
                                    var index = RegexHorisontal1[ii].Index + jj;
                                    //Расчет с учетом перестановку столбцов и строк
                                    //Вычисляем каждый элемент как x1 = x / widthvalue * heightvalue + x % widthvalue * widthvalue
                                    var c = index / (Width + 2) + index % (Width + 2) * (Height + 2);

                                    //Создаем колеекцию для пересечения максимальных ячеек
                                    t0.Add(c);
                                    t2.Add(c);
                                }
                                TotalItems = TotalItems + RegexHorisontal1[ii].Length;
                                if (RegexHorisontal1[ii].Length > MaxLen) MaxLen = RegexHorisontal1[ii].Length;
                                char kvalue = RegexHorisontal1[ii].Value[0];
                                string k = kvalue.ToString();
                                if (keysHash.ContainsKey(k))
                                    keysHash[k] = (int)keysHash[k] + RegexHorisontal1[ii].Length;
                                else
                                    keysHash.Add(k, RegexHorisontal1[ii].Length);
                            }
                        }
                        if (RegexHorisontal0.Count > 0 || RegexHorisontal1.Count > 0)
                        {
                            if (!FlagCells)
                            {
                                // Set on the first pass with runs, so later cascade passes add
                                // nothing to Cells.
                                FlagCells = true;
                                //Рассчитываем все ячейки для запуска в рекурсию
                                int dHeight = Height + 1;
                                for (int xx = 0; xx < t0.Count; xx++)
                                {
                                    int cell = t0[xx];
                                    // Removes the spaces before this position, since each
                                    // direction-0 line is dHeight characters plus a space. With
                                    // dHeight 3, position 5 becomes 5 - 5/4 = 4, the flat index,
                                    // giving Point(4/3, 4%3) = (1, 1).
                                    cell = cell - (int)Math.Floor((double)cell / (double)(dHeight + 1));
                                    Point cpoint = new Point((int)Math.Floor((double)cell / (double)dHeight), cell % dHeight);
                                    if (!Cells.Contains(cpoint))
                                        Cells.Add(cpoint);
                                }
                            }
                            //Проверяем пересечение
                            if (RegexHorisontal0.Count > 0 && RegexHorisontal1.Count > 0)
                            {
                                // A position in both a direction-0 and a direction-1 run is one
                                // cell counted twice, as in an L or T shape; TotalItems drops by
                                // one per pass however many cells are shared.
                                if (t1.Intersect(t2).Count() > 0)
                                {
                                    Intersection = true;
                                    TotalItems--;
                                }
                            }
                            if (Recursion)
                            {
                                // Marks the matched cells, lets the rest fall and replaces both
                                // strings with the new board; Field is untouched, and continue
                                // rescans the new strings.
                                CalcOffset(Field, t0, ref HorisontalString0, ref HorisontalString1);
                                continue;
                            }
                        }

                        // Reached on the first pass without Recursion, or on the first pass with
                        // no runs with it; a move that never made a run keeps TotalItems 0 and is
                        // not recorded.
                        if (TotalItems > 0)
                        {
                            Hashtable Node = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true));
                            // Start and End are the two swapped cells; FindBestMove reads these
                            // keys by name, and the case-insensitive comparer also accepts other
                            // casings.
                            Node["Start"] = new Point(i, j);
                            Node["End"] = new Point(i, j + 1);
                            Node["TotalItems"] = TotalItems;
                            Node["MaxLen"] = MaxLen;
                            Node["Values"] = keysHash;
                            Node["Intersection"] = Intersection;
                            Node["Cells"] = Cells;
                            returnData.Add(Node);
                        }
                        break;
                    }
                    (Field[i, j], Field[i, j + 1]) = (Field[i, j + 1], Field[i, j]);
                }
            }

            //Поиск ходов по вертикали, проводим аналогично горинтали
            for (int i = 0; i < Width; i++)
            {
                //Будем проверять на 1 эелемент больше чтобы не создавать боковое смещение при транспонировании
                for (int j = 0; j < Height + 1; j++)
                {
                    //Переменная кол-ва ходящих элементов
                    int TotalItems = 0;

                    //Максимальная кол-во элементов которое встречается в наборах
                    int MaxLen = 0;

                    //Пересечения
                    bool Intersection = false;

                    // Same work as the first loop, but the swapped neighbours are Field[i,j] and
                    // Field[i+1,j], so i stops before Width; a '*' on either side skips the move.
                    switch (Field[i, j], Field[i + 1, j])
                    {
                        case ('*', _):
                        case (_, '*'):
                            continue;
                    }
                    (Field[i + 1, j], Field[i, j]) = (Field[i, j], Field[i + 1, j]);
                    var HorisontalString0 = FieldToString(Field, 0);
                    var HorisontalString1 = FieldToString(Field, 1);
                    List<Point> Cells = new List<Point>();
                    bool FlagCells = false;

                    //Поиск ключей. Хэлпер для автоматического расчета второго хода когда нужно выбрать 3 элемента подряд
                    Hashtable keysHash = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true));


                    while (true)
                    {
                        var RegexHorisontal0 = regex.Matches(HorisontalString0);
                        var RegexHorisontal1 = regex.Matches(HorisontalString1);

                        var t0 = new List<int>();
                        var t1 = new List<int>();
                        var t2 = new List<int>();

                        //Если горизонталь нашла хоть одно пересечение
                        if (RegexHorisontal0.Count > 0)
                        {
                            for (int ii = 0; ii < RegexHorisontal0.Count; ii++)
                            {
                                //Если нашли количество больше 2х добавляем в общий стек
                                int vl = RegexHorisontal0[ii].Length;
                                for (int jj = 0; jj < vl; jj++)
                                {
                                    t0.Add(RegexHorisontal0[ii].Index + jj);
                                    t1.Add(RegexHorisontal0[ii].Index + jj);
                                }
                                TotalItems = TotalItems + RegexHorisontal0[ii].Length;
                                if (RegexHorisontal0[ii].Length > MaxLen) MaxLen = RegexHorisontal0[ii].Length;
                                char kvalue = RegexHorisontal0[ii].Value[0];
                                string k = kvalue.ToString();
                                if (keysHash.ContainsKey(k))
                                    keysHash[k] = (int)keysHash[k] + RegexHorisontal0[ii].Length;
                                else
                                    keysHash.Add(k, RegexHorisontal0[ii].Length);
                            }
                        }
                        if (RegexHorisontal1.Count > 0)
                        {
                            for (int ii = 0; ii < RegexHorisontal1.Count; ii++)
                            {
                                //Если нашли количество больше 2х добавляем в общий стек
                                int vl = RegexHorisontal1[ii].Length;
                                for (int jj = 0; jj < vl; jj++)
                                {
                                    var index = RegexHorisontal1[ii].Index + jj;
                                    //Расчет с учетом перестановку столбцов и строк
                                    //Вычисляем каждый элемент как x1 = x / widthvalue * heightvalue + x % widthvalue * widthvalue
                                    var c = index / (Width + 2) + index % (Width + 2) * (Height + 2);

                                    //Создаем колеекцию для пересечения максимальных ячеек
                                    t0.Add(c);
                                    t2.Add(c);
                                }
                                TotalItems = TotalItems + RegexHorisontal1[ii].Length;
                                if (RegexHorisontal1[ii].Length > MaxLen) MaxLen = RegexHorisontal1[ii].Length;
                                char kvalue = RegexHorisontal1[ii].Value[0];
                                string k = kvalue.ToString();
                                if (keysHash.ContainsKey(k))
                                    keysHash[k] = (int)keysHash[k] + RegexHorisontal1[ii].Length;
                                else
                                    keysHash.Add(k, RegexHorisontal1[ii].Length);
                            }
                        }
                        if (RegexHorisontal0.Count > 0 || RegexHorisontal1.Count > 0)
                        {
                            if (!FlagCells)
                            {
                                FlagCells = true;
                                //Рассчитываем все ячейки для запуска в рекурсию
                                int dHeight = Height + 1;
                                for (int xx = 0; xx < t0.Count; xx++)
                                {
                                    int cell = t0[xx];
                                    cell = cell - (int)Math.Floor((double)cell / (double)(dHeight + 1));
                                    Point cpoint = new Point((int)Math.Floor((double)cell / (double)dHeight), cell % dHeight);
                                    if (!Cells.Contains(cpoint))
                                        Cells.Add(cpoint);
                                }
                            }
                            //Проверяем пересечение
                            if (t1.Intersect(t2).Count() > 0)
                            {
                                Intersection = true;
                                TotalItems--;
                            }
                            if (Recursion)
                            {
                                CalcOffset(Field, t0, ref HorisontalString0, ref HorisontalString1);
                                continue;
                            }

                        }

                        if (TotalItems > 0)
                        {
                            Hashtable Node = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true));
                            Node["Start"] = new Point(i, j);
                            // The partner cell is one step along the first index here.
                            Node["End"] = new Point(i + 1, j);
                            Node["TotalItems"] = TotalItems;
                            Node["MaxLen"] = MaxLen;
                            Node["Values"] = keysHash;
                            Node["Intersection"] = Intersection;
                            Node["Cells"] = Cells;
                            returnData.Add(Node);
                        }
                        break;
                    }
                    (Field[i + 1, j], Field[i, j]) = (Field[i, j], Field[i + 1, j]);
                }
            }

            return returnData;
        }

        /// <summary>
        /// Returns one of FieldMove's Hashtables, or null for an empty list, for Criteria 2 without
        /// Item, or when Criteria 2 or 3 finds no qualifying move. Criteria outside 0 to 4 returns
        /// the first move. Comparisons are strict, so on a tie the earlier move wins.
        /// </summary>
        public static Hashtable FindBestMove(List<Hashtable> ListMove, int Criteria, char? Item = null)
        {
            //Кол-во строк
            int RowLen = ListMove.Count;
            //По умолчанию первый элемент лучший
            if (RowLen == 0) return null;

            if (Criteria == 2 && !Item.HasValue)
            {
                Console.WriteLine("Параметр Item не задан");
                return null;
            }

            int BestIndex = 0;
            int BestValue = 0;

            //Dint
            if (Criteria == 0)
            {
                for (int i = 0; i < RowLen; i++)
                {
                    // Criteria 0: most cleared items; moves from FieldMove always have TotalItems
                    // above 0, so a start of 0 is enough.
                    if ((int)ListMove[i]["TotalItems"] > BestValue)
                    {
                        BestValue = (int)ListMove[i]["TotalItems"];
                        BestIndex = i;
                    }
                }
            }

            //Dint + Len max
            if (Criteria == 1)
            {
                int BestValue1 = 0;
                for (int i = 0; i < RowLen; i++)
                {
                    // Criteria 1: longest single run first, TotalItems only between equal MaxLen;
                    // MaxLen 5 with TotalItems 5 beats MaxLen 4 with TotalItems 8.
                    if ((int)ListMove[i]["MaxLen"] > BestValue1 || ((int)ListMove[i]["MaxLen"] == BestValue1 && (int)ListMove[i]["TotalItems"] > BestValue))
                    {
                        BestValue = (int)ListMove[i]["TotalItems"];
                        BestValue1 = (int)ListMove[i]["MaxLen"];
                        BestIndex = i;
                    }
                }
            }

            //Dint + Len max + by Item
            //Ищем элемент который соответствует Item и дает наибольший MaxLen.
            if (Criteria == 2)
            {
                BestIndex = -1;
                int Value1 = 0;
                for (int i = 0; i < RowLen; i++)
                {
                    // Criteria 2: Values is the per-item count table built in FieldMove; its
                    // comparer ignores case, so Item 'A' also finds 'a'. The count for Item
                    // decides and TotalItems only breaks ties.
                    Hashtable KeyValues = (Hashtable)ListMove[i]["Values"];
                    if (!KeyValues.ContainsKey(Item.ToString()))
                        continue;

                    if ((int)KeyValues[Item.ToString()] > Value1 ||
                        ((int)KeyValues[Item.ToString()] == Value1 && (int)ListMove[i]["TotalItems"] > BestValue))
                    {
                        BestValue = (int)ListMove[i]["TotalItems"];
                        Value1 = (int)KeyValues[Item.ToString()];
                        BestIndex = i;
                    }
                }
                if (BestIndex == -1) return null;
            }

            //Dint + Len max + Intersection
            if (Criteria == 3)
            {
                BestIndex = -1;
                for (int i = 0; i < RowLen; i++)
                {
                    // Criteria 3: only moves flagged Intersection qualify, and among them the most
                    // TotalItems wins.
                    if ((bool)ListMove[i]["Intersection"] && (int)ListMove[i]["TotalItems"] > BestValue)
                    {
                        BestValue = (int)ListMove[i]["TotalItems"];
                        BestIndex = i;
                    }
                }
                if (BestIndex == -1) return null;
            }

            //Dint + Len max + Intersection + Y max
            if (Criteria == 4)
            {
                int BestValue1 = 0;
                for (int i = 0; i < RowLen; i++)
                {
                    // Criteria 4: the move touching the largest second index wins, checking both
                    // swapped cells; FieldShowConsole draws that index as rows, so this is the
                    // lowest row on screen. For a first-loop move End.Y is Start.Y+1, so End
                    // decides.
                    Point start = (Point)ListMove[i]["Start"];
                    Point end = (Point)ListMove[i]["End"];
                    if ((start.Y > BestValue1) || ((start.Y == BestValue1) && ((int)ListMove[i]["TotalItems"] > BestValue)))
                    {
                        BestValue = (int)ListMove[i]["TotalItems"];
                        BestValue1 = start.Y;
                        BestIndex = i;
                    }
                    if ((end.Y > BestValue1) || ((end.Y == BestValue1) && ((int)ListMove[i]["TotalItems"] > BestValue)))
                    {
                        BestValue = (int)ListMove[i]["TotalItems"];
                        BestValue1 = end.Y;
                        BestIndex = i;
                    }
                }
            }

            // For Criteria 0, 1 and 4, BestIndex stays 0 when nothing beats the starting values.
            return ListMove[BestIndex];
        }

        /// <summary>
        /// Рассчитывает смещение столбцов после выбора трех элементов
        /// </summary>
        /// <param name="Field"></param>
        /// <param name="PositionH"></param>
        /// <param name="Result0"></param>
        /// <param name="Result1"></param>
        private static void CalcOffset(char[,] Field, List<int> PositionH, ref string Result0, ref string Result1)
        {
            // PositionH is t0 from FieldMove, positions in HorisontalString0 coordinates, so they
            // index Result0 while its spaces are still in place.
            var TotalCount = PositionH.Count;
            var sb00 = new StringBuilder(Result0);
            for (int i = 0; i < TotalCount; i++) sb00[PositionH[i]] = '!';
            // Without spaces Result0 is the board flattened by first index then second: cell (a,
            // b) sits at a*height+b.
            Result0 = sb00.ToString().Replace(" ", "");

            //НеобхЯчейки
            int width = Field.GetUpperBound(0) + 1;
            int height = Field.GetUpperBound(1) + 1;

            // The board is rebuilt from the current Result0, not from Field, so each cascade
            // starts from the previous fall.
            char[,] TmpField = new char[width, height];
            //Читаем по строкам
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                    TmpField[j, i] = Result0[j * height + i];
            }

            string HorisontalString0 = FieldToString(TmpField, 0);

            StringBuilder sb0 = new StringBuilder(HorisontalString0);
            for (int i = 0; i < TotalCount; i++) sb0[PositionH[i]] = '!';

            // OffsetItems works on lines of height characters, one per first index; stripping the
            // spaces again lets the result index as a*height+b.
            string Result11 = OffsetItems(sb0.ToString(), TmpField.GetUpperBound(1) + 1).Replace(" ", "");

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                    TmpField[i, j] = Result11[i * height + j];
            }
            // Both strings come from the fallen board, so the next pass in FieldMove scans it
            // along both axes.
            Result0 = FieldToString(TmpField, 0);
            Result1 = FieldToString(TmpField, 1);
        }


        /// <summary>
        /// Str is cut into lines of Len characters; in each stretch between '*' cells every '!'
        /// moves to the start and the other characters keep their order after it, so items fall
        /// toward the higher second index. With Len 8, "ab!!c*d!" becomes "??abc*?d". A '?' from an
        /// earlier pass counts as an ordinary character here. Each line is followed by a space.
        /// </summary>
        private static string OffsetItems(string Str, int Len)
        {
            var returnData = "";
            // Characters past the last full Len piece match nothing and are left out of the
            // result.
            MatchCollection regex = Regex.Matches(Str.Replace(" ", ""), @".{" + Len.ToString() + @"}");
            if (regex.Count > 0)
            {
                foreach (Match match in regex)
                {
                    string Val = match.Value;
                    while (Val.Length > 0)
                    {
                        // Takes the stretch up to the next '*'; if Val starts with '*' this fails
                        // and the '*' run is consumed below, so each pass of the while loop
                        // removes at least one character.
                        Match m0 = Regex.Match(Val, @"^[^*]+");
                        if (m0.Success)
                        {
                            Val = Val.Remove(0, m0.Length);
                            int l = Regex.Matches(m0.Value, @"\!").Count;
                            for (int i = 0; i < l; i++) returnData = returnData + '!';
                            MatchCollection plain = Regex.Matches(m0.Value, @"[^!]");
                            if (plain.Count > 0)
                            {
                                foreach (Match plainh in plain)
                                {
                                    returnData = returnData + plainh.Value;
                                }
                            }
                        }
                        Match m1 = Regex.Match(Val, @"^[*]+");
                        if (m1.Success)
                        {
                            returnData += m1.Value;
                            Val = Val.Remove(0, m1.Length);
                        }
                    }
                    returnData += " ";
                }
            }
            // Marks become '?', which the FieldMove regex excludes, so emptied cells never form
            // runs on later passes.
            return returnData.Replace("!", "?");
        }

        /// <summary>
        /// Конвертирует Field в набор String 2х направлений
        /// </summary>
        /// <param name="Field">Поле</param>
        /// <param name="direction">0 - горизонтально, 1 - вертикально</param>
        /// <returns></returns>
        private static string FieldToString(char[,] Field, int direction)
        {
            // Direction 0 gives one line per first index running over the second; any other value
            // gives one line per second index. Every line, the last too, ends in a space, so a 2x3
            // array has a stride of 4 in direction 0 and 3 otherwise.
            string FieldString = "";
            var Width = Field.GetUpperBound(0) + 1;
            var Height = Field.GetUpperBound(1) + 1;

            //Читаем по горизонтали
            if (direction == 0)
            {
                //by rows
                for (int i = 0; i < Width; i++)
                {
                    for (int j = 0; j < Height; j++) FieldString = FieldString + Field[i, j].ToString();
                    FieldString += " ";
                }
            }
            else
            {
                for (int i = 0; i < Height; i++)
                {
                    for (int j = 0; j < Width; j++) FieldString = FieldString + Field[j, i].ToString();
                    FieldString += " ";
                }
            }
            return FieldString;
        }

        /// <summary>
        /// Draws the second index as rows and the first as columns, each row ending in CRLF, so a
        /// move's Point.X is its column and Point.Y its row.
        /// </summary>
        public static string FieldShowConsole(char[,] Field)
        {
            string returnData = "";
            var maxy = Field.GetUpperBound(1) + 1;
            var maxx = Field.GetUpperBound(0) + 1;

            for (int i = 0; i < maxy; i++)
            {
                for (int j = 0; j < maxx; j++)
                    returnData = returnData + Field[j, i].ToString();
                returnData += "\r\n";
            }
            return returnData;
        }

    }
}
