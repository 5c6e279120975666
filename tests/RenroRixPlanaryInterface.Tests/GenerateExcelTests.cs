/*
 * Checks the spreadsheet export end to end. GenerateExcel.ExportToExcel writes a workbook built
 * from the ExcelRequest fixture into a fresh temp folder, and the test reopens it with ClosedXML
 * to read cell values and number formats. RowStarting finds rows by their column-A label, so the
 * assertions for labelled rows do not depend on fixed row numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using RenroRix.PlanaryInterface.Model.GenerateExcel;
using RenroRix.Tests;
using Xunit;

namespace RenroRix.PlanaryInterface.Tests
{
    public class GenerateExcelTests
    {
        private static IXLRow RowStarting(IXLWorksheet sheet, string text)
        {
            // First throws InvalidOperationException when no used row has that label, which fails
            // the test instead of returning null.
            return sheet.RowsUsed().First(r => r.Cell(1).GetString() == text);
        }

        [Fact]
        public void ExportWritesThePictureAndTheWorkbookWithTheFigures()
        {
            // A GUID in "N" format gives each run its own folder, so repeated or parallel runs
            // never read each other's files.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            string path = GenerateExcel.ExportToExcel(Path.Combine(folder, "report.any"), "Model", ExcelRequest.Build());

            // The returned path swaps the given ".any" extension for ".xlsx", and a ".png" with
            // the same base name is written beside it.
            Assert.Equal(Path.Combine(folder, "report.xlsx"), path);
            Assert.True(File.Exists(Path.Combine(folder, "report.png")));
            using (var workbook = new XLWorkbook(path))
            {
                var summary = workbook.Worksheet("Volume breakdown");
                Assert.Equal("Model", summary.Cell("B4").GetString());
                Assert.Equal(1500, summary.Cell("B6").GetDouble());
                // C6 is B6 in square feet: 1500 × 10.7639 ≈ 16145.87, compared to two decimal
                // places.
                Assert.Equal(16145.87, summary.Cell("C6").GetDouble(), 2);
                Assert.Equal(0.45, summary.Cell("B10").GetDouble(), 6);
                // 0.45 is stored as a fraction, and this percent format displays it as 45.00 %.
                Assert.Equal("#,##0.00 %", summary.Cell("B10").Style.NumberFormat.Format);
                Assert.Equal("12 / 15", summary.Cell("B15").GetString());
                Assert.Equal("0.0", RowStarting(summary, "None").Cell(2).Style.NumberFormat.Format);
                Assert.Equal(0.4, RowStarting(summary, "1 bed").Cell(3).GetDouble(), 6);

                var ground = RowStarting(summary, "A ground");
                var top = RowStarting(summary, "A top");
                var parking = RowStarting(summary, "A parking");
                // A part's values repeat in column groups six apart (B, H, N and D, J, P). The
                // parking row leaves L blank.
                Assert.Equal(new[] { 100.0, 90, 80 }, new[] { "B", "H", "N" }.Select(c => ground.Cell(c).GetDouble()));
                Assert.Equal(new[] { 100.0, 85, 70 }, new[] { "D", "J", "P" }.Select(c => top.Cell(c).GetDouble()));
                Assert.Equal(50, parking.Cell("F").GetDouble());
                Assert.True(parking.Cell("L").IsEmpty());

                var total = RowStarting(workbook.Worksheet("Details"), "Total");
                Assert.Equal(new[] { 1500.0, 1155, 1010 }, new[] { "B", "D", "F" }.Select(c => total.Cell(c).GetDouble()));
            }
        }

        [Fact]
        public void SpaceDetailGivesNestedUndergroundPartsTheirOwnLevelsAndKeepsPartsOfAnUnknownSection()
        {
            var request = ExcelRequest.Build();
            var parts = request.Sites[0].Buildings[0].Parts;
            parts[0].SectionId = "unknown";
            ExcelBuildingPart parent = parts[1];
            // Each new part is nested under the previous one, giving the chain parts[1] → A lower
            // → A lowest.
            foreach (string name in new[] { "A lower", "A lowest" })
            {
                var child = ExcelRequest.Part(50, 1, true, parent.DefaultFloor, parent.CustomFloors, name);
                parent.Parts.Add(child);
                parent = child;
            }
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            string path = GenerateExcel.ExportToExcel(Path.Combine(folder, "report.xlsx"), "Model", request);

            using (var workbook = new XLWorkbook(path))
            {
                var summary = workbook.Worksheet("Volume breakdown");
                int lowest = RowStarting(summary, "A lowest").RowNumber();
                // Reads eight rows starting five above A lowest. The deepest nested part is listed
                // first, above its parent chain, and A ground still appears although its section
                // id is "unknown".
                var names = Enumerable.Range(lowest - 5, 8).Select(r => summary.Cell(r, 1).GetString());
                Assert.Equal(new[] { "", "A ground", "A top", "Subtotal", "Tower", "A lowest", "A lower", "A parking" }, names);
            }
        }
    }
}
