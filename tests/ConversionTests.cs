/*
 * Runs ConversionService end to end on a small ASF text written to a per-test temporary folder,
 * then checks the three semicolon-separated CSV files it writes: nodes, elements and rebar rows
 * for one chosen QR section. Options writes the input file and builds ExportOptions that point at
 * an out subfolder with prefix p, Lines reads a result back, and Dispose removes the folder. Other
 * tests cover zero-filled rows when a section has fewer QM lines than elements, validation errors
 * that leave no output file, and the same conversion driven through MainForm's controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AsfPromCoreExporter
{
    /// <summary>
    /// xUnit builds a fresh instance for each test and disposes it afterwards, so each test gets
    /// its own folder and log.
    /// </summary>
    public sealed class ConversionTests : IDisposable
    {
        // Fixed-width GF ELEM: 3 elements and node ids up to 4 give one-character fields. The
        // second line has an unused corner (0); the third, longer than the fields, is read only by the
        // whitespace split.
        private const string Sample = "Модель\nGP KNOT 4\n1 0 0 0\n3 1,5 0 0\n2 1 1 0\n4 0 1 0\nGF ELEM 3\n11234\n22340\n3 1 2 3 4\n"
            + "QR 5\nQM 0 0 0.5 0.5 0 1 2 3 4 5 6\n"
            + "QR 7\nQM 1 1 0.5 0.5 0 1.1 2.2 3.3 4.4 5.5 6.6\nQM 1 1 1 0 0 0 0 0 0 0 0\nQM 1 1 1 1 0 0 0 0 0 0 0\n";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "asf-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects the messages passed to the log callback, so tests can check the warnings and
        /// the final summary.
        /// </summary>
        private readonly List<string> log = new List<string>();

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        /// <summary>
        /// In Sample, qrSectionNumber 1 selects QR 5 and 2 selects QR 7; 3 is rejected because
        /// there are only two sections.
        /// </summary>
        private ExportOptions Options(string asfText, int qrSectionNumber = 2)
        {
            Directory.CreateDirectory(folder);
            string input = Path.Combine(folder, "model.asf");
            File.WriteAllText(input, asfText);
            return new ExportOptions { InputPath = input, OutputDirectory = Path.Combine(folder, "out"), FilePrefix = "p", QrSectionNumber = qrSectionNumber, OpenOutputFolder = false };
        }

        /// <summary>
        /// Output names are the prefix, an underscore, then a fixed name, e.g. p_узлы.csv.
        /// </summary>
        private string[] Lines(string name) => File.ReadAllLines(Path.Combine(folder, "out", "p_" + name));

        [Fact]
        public void Convert_WritesThreeCsvFilesForTheChosenSection()
        {
            ExportOptions options = Options(Sample);
            ConversionService.Convert(options, log.Add);

            Assert.Equal(new[] { "p_армирование.csv", "p_узлы.csv", "p_элементы.csv" }, Directory.GetFiles(options.OutputDirectory).Select(Path.GetFileName).OrderBy(x => x));
            // The node file starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(options.OutputDirectory, "p_узлы.csv")).Take(3));
            // Nodes come out sorted by id, although the input order is 1, 3, 2, 4, and the input
            // value 1,5 keeps its comma decimal.
            Assert.Equal(new[] { "Узел;Коорд. X, м;Коорд. Y, м;Коорд. Z, м", "1;0;0;0", "2;1;1;0", "3;1,5;0;0", "4;0;1;0" }, Lines("узлы.csv"));
            // Node lists are quoted because they contain the separator; element 2's unused corner
            // 0 is dropped, leaving 2;3;4.
            Assert.Equal(new[] { "Элемент;Тип КЭ;Номер жесткости;Угол м.осей,°;AZ1, м;Узлы", "1;Plate;0;0;0;\"1;2;3;4\"", "2;Plate;0;0;0;\"2;3;4\"", "3;Plate;0;0;0;\"1;2;3;4\"" }, Lines("элементы.csv"));
            string[] rebar = Lines("армирование.csv");
            Assert.Equal("ГР;Элемент;AS1;AS2;AS3;AS4;Комментарий", rebar[0]);
            // Traced from the first QM of QR 7, where 1.1 to 6.6 are V1 to V6: AS1=V4=4,4,
            // AS2=V1=1,1, AS3=V5=5,5, AS4=V2=2,2, and the fields 0.5 0.5 0 appear as XYZ with
            // comma decimals.
            Assert.Equal("1;1;4,4;1,1;5,5;2,2;\"ASF QR#2 src=7; XYZ=(0,5,0,5,0); Wx(V3)=3,3; Wy(V6)=6,6\"", rebar[1]);
            // The header plus one row per QM line: the three QM lines of QR 7 match the three
            // elements.
            Assert.Equal(4, rebar.Length);
            Assert.Equal("Готово. Узлы=4, элементы=3, армирование=3", log.Last());

            // Reuses the same options, so this second run writes over the first run's files; a
            // null log callback is accepted.
            options.IncludeExtraValuesInComment = false;
            ConversionService.Convert(options, null);
            Assert.Equal("1;1;4,4;1,1;5,5;2,2;\"ASF QR#2 src=7; XYZ=(0,5,0,5,0)\"", Lines("армирование.csv")[1]);
        }

        [Fact]
        public void Convert_FewerQmLinesThanElements_FillsZerosAndWarns()
        {
            ConversionService.Convert(Options(Sample, 1), log.Add);

            // QR 5's QM starts with 0 0 yet still gives ГР 1 and element 1, the same as QR 7's 1
            // 1, so those two fields do not set these columns.
            Assert.Equal(new[] { "ГР;Элемент;AS1;AS2;AS3;AS4;Комментарий", "1;1;4;1;5;2;\"ASF QR#1 src=5; XYZ=(0,5,0,5,0); Wx(V3)=3; Wy(V6)=6\"",
                                 "2;2;0;0;0;0;Нет QM-строки для элемента: заполнено нулями", "3;3;0;0;0;0;Нет QM-строки для элемента: заполнено нулями" }, Lines("армирование.csv"));
            Assert.Contains("Внимание: число элементов (3) не совпадает с числом QM (1).", log);
        }

        [Fact]
        public void Convert_Errors_WriteNoFile()
        {
            // Checks the exception type and message prefix, and that the output folder is absent
            // or empty after the failure.
            void Fails<T>(ExportOptions options, string message) where T : Exception
            {
                T error = Assert.Throws<T>(() => ConversionService.Convert(options, null));
                Assert.StartsWith(message, error.Message);
                Assert.Empty(Directory.Exists(options.OutputDirectory) ? Directory.GetFiles(options.OutputDirectory) : new string[0]);
            }
            ExportOptions emptyPath = Options(Sample);
            // A path made only of whitespace counts as not given.
            emptyPath.InputPath = " ";
            Fails<ArgumentException>(emptyPath, "Не указан путь к ASF-файлу.");
            ExportOptions missingFile = Options(Sample);
            missingFile.InputPath += ".missing";
            Fails<FileNotFoundException>(missingFile, "ASF-файл не найден.");
            Fails<InvalidDataException>(Options(Sample.Replace("GP KNOT 4", "")), "В ASF не найден блок GP KNOT.");
            Fails<InvalidDataException>(Options(Sample.Replace("GF ELEM 3", "")), "В ASF не найден блок GF ELEM.");
            Fails<InvalidDataException>(Options(Sample.Replace("QR 5", "").Replace("QR 7", "")), "В ASF не найдено ни одной секции QR/QM.");
            // The header declares 3 nodes, but only 2 node lines follow.
            Fails<InvalidDataException>(Options("GP KNOT 3\n1 0 0 0\n2 1 1 0\n"), "GP KNOT обрывается раньше заявленного количества узлов.");
            Fails<InvalidDataException>(Options(Sample.Replace("3 1,5 0 0", "3 x 0 0")), "Не удалось прочитать Node X: x");
            Fails<InvalidOperationException>(Options(Sample, 3), "Неверный номер секции QR: 3");
            ExportOptions noFolder = Options(Sample);
            noFolder.OutputDirectory = "";
            Fails<InvalidOperationException>(noFolder, "Не выбрана папка выгрузки.");

            ExportOptions existing = Options(Sample);
            Directory.CreateDirectory(existing.OutputDirectory);
            string rebarPath = Path.Combine(existing.OutputDirectory, "p_армирование.csv");
            File.WriteAllText(rebarPath, "old");
            existing.OverwriteExisting = false;
            // With overwriting off, an existing target aborts the run and only the pre-existing
            // file remains, so none of the three files is written.
            Assert.StartsWith("Файл уже существует: ", Assert.Throws<IOException>(() => ConversionService.Convert(existing, null)).Message);
            Assert.Equal(new[] { rebarPath }, Directory.GetFiles(existing.OutputDirectory));
            existing.OverwriteExisting = true;
            ConversionService.Convert(existing, null);
            Assert.NotEqual("old", File.ReadAllText(rebarPath));
        }

        [Fact]
        public void MainForm_ConvertButton_WritesFilesAndLogsSummary()
        {
            ExportOptions options = Options(Sample);
            using (MainForm form = new MainForm())
            {
                // Searches nested controls too; Single fails if the name is missing or repeated.
                T Find<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();
                Find<TextBox>("inputPathBox").Text = options.InputPath;
                Find<TextBox>("outputDirectoryBox").Text = options.OutputDirectory;
                Find<TextBox>("filePrefixBox").Text = "p";
                Find<NumericUpDown>("qrSectionNumberBox").Value = 2;
                Find<CheckBox>("openOutputFolderBox").Checked = false;
                // Button.PerformClick raises Click only when the button can be selected, which
                // needs the form shown.
                form.Show();
                Find<Button>("convertButton").PerformClick();

                Assert.Equal(3, Directory.GetFiles(options.OutputDirectory).Length);
                Assert.Contains("Готово. Узлы=4, элементы=3, армирование=3", Find<TextBox>("logBox").Text);
                Assert.Equal("1;1;4,4;1,1;5,5;2,2;\"ASF QR#2 src=7; XYZ=(0,5,0,5,0); Wx(V3)=3,3; Wy(V6)=6,6\"", Lines("армирование.csv")[1]);
            }
        }
    }
}
