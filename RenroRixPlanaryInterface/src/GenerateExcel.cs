/*
 * Builds an xlsx report from a GenerateExcelRequest. It opens a template workbook that sits beside
 * the assembly, fills its two named sheets and saves the result next to the given path, together
 * with a PNG decoded from the request's base64 preview image. ExportToExcel writes fixed template
 * cells first, then appends tables downward, passing a running row index by ref through the
 * Populate helpers so each one starts where the previous one stopped. Every area or length goes
 * through PopulateCellWithArea, which converts from the request's input unit, writes metres then
 * feet as shown, and reports the next free column. Per-building and per-floor figures come from
 * breadth-first walks over the building part tree.
 */
using RenroRix.PlanaryInterface.Model.GenerateExcel;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnitsNet;
using UnitsNet.Units;

namespace RenroRix.PlanaryInterface
{
	/// <summary>
	/// Holds only static members; the nested classes at the end carry intermediate results of the
	/// floor-by-floor aggregation.
	/// </summary>
	public class GenerateExcel
	{
		/// <summary>
		/// Thousands-separated integer pattern shared by the formats below; the ft variants keep no
		/// decimals, while the metric, percentage and currency variants append .00.
		/// </summary>
		private static string decimalDigits = "#,##0";
		private static string areaFeetFormat = $"{decimalDigits} ft²";
		/// <summary>
		/// After C# unescaping a single backslash precedes m, which makes Excel show m literally;
		/// unescaped, m in a number format is read as a date or time code.
		/// </summary>
		private static string areaMetresFormat = $"{decimalDigits}.00 \\m²";
		private static string lengthFeetFormat = $"{decimalDigits} ft";
		private static string lengthMetresFormat = $"{decimalDigits}.00 \\m";
		/// <summary>
		/// Excel's % in a number format multiplies the stored value by 100, so callers store
		/// fractions: 45 is written as 0.45 and shows as 45.00 %.
		/// </summary>
		private static string percentageFormat = $"{decimalDigits}.00 %";
		private static string dollarFormat = $"{decimalDigits}.00 $";
		private static string euroFormat = $"{decimalDigits}.00 €";
		private static string innerBuildingMaximumHeightFormat = "#";
		/// <summary>
		/// Fill for alternating row stripes, converted with XLColor.FromHtml wherever it is
		/// applied.
		/// </summary>
		static string colorGray = "#C7D7EB";

		/// <summary>
		/// Returns the path of the saved xlsx. The PNG and the xlsx both take the base name of
		/// filePath in its folder, so any extension on filePath is dropped.
		/// </summary>
		public static string ExportToExcel(string filePath, string modelName, GenerateExcelRequest data)
		{
			// read path to file
			string folderPath = Path.GetDirectoryName(filePath);
			// File.WriteAllBytes replaces an existing PNG of the same name; invalid base64 makes
			// FromBase64String throw FormatException before any workbook work starts.
			string fileName = Path.GetFileNameWithoutExtension(filePath);
			string imagePath = Path.Combine(folderPath, fileName + Properties.Resources.pngExtension);
            byte[] imageBytes = Convert.FromBase64String(data.PreviewImageBase64);
			// The image must be on disk before AddPicture further down, which loads the picture
			// from this path.
			File.WriteAllBytes(imagePath, imageBytes);
			string saveOnlyPath = Path.Combine(folderPath, fileName + Properties.Resources.xlsxExtension);
			// The template is looked up relative to the folder of this assembly, not the working
			// directory, and the resource string is appended to that folder as is.
			var assemblyPath = System.Reflection.Assembly.GetAssembly(typeof(GenerateExcel)).Location;
			var location = Path.GetDirectoryName(assemblyPath);
			using (var workbook = new XLWorkbook(location + Properties.Resources.volumeBreakdownTemplate))
			{
				// The TryGetWorksheet result is not checked; if the template lacks this sheet,
				// volumebreakdown is null and the first cell write throws.
				workbook.Worksheets.TryGetWorksheet(Properties.Resources.mainSheet, out var volumebreakdown);

				//poulating properties
				volumebreakdown.Row(3).Cell(2).Value = data.ProjectName;
				// Column B of rows 3 to 15 and 17 are fixed template positions; the labels in
				// column A of rows 6 to 15 come from the request.
				volumebreakdown.Row(4).Cell(2).Value = modelName;
				volumebreakdown.Row(6).Cell(1).Value = data.TFAName;
				// The trailing true selects area formatting, and the out column is discarded
				// because these single-value rows need nothing after them.
				PopulateCellWithArea(data, volumebreakdown, 6, 2, data.TFA, true, out _);

				volumebreakdown.Row(7).Cell(1).Value = data.GFAName;
				PopulateCellWithArea(data, volumebreakdown, 7, 2, data.GFA, true, out _);

				volumebreakdown.Row(8).Cell(1).Value = data.SiteAreaName;
				PopulateCellWithArea(data, volumebreakdown, 8, 2, data.TotalSiteArea, true, out _);

				volumebreakdown.Row(9).Cell(1).Value = data.FSIName;
				volumebreakdown.Row(9).Cell(2).Value = data.FSI;

				volumebreakdown.Row(10).Cell(1).Value = data.BCRName;
				// BCR arrives as a percentage and is divided by 100 for the % format: 60 is stored
				// as 0.6 and shows as 60.00 %.
				volumebreakdown.Row(10).Cell(2).Value = data.BCR / 100;
				volumebreakdown.Row(10).Cell(2).Style.NumberFormat.Format = percentageFormat;

				volumebreakdown.Row(11).Cell(1).Value = data.MaxBuildingHeightName;
				// false selects the length path, so the height is converted with the input length
				// unit rather than the area unit.
				PopulateCellWithArea(data, volumebreakdown, 11, 2, data.MaxBuildingHeight, false, out _);

				volumebreakdown.Row(12).Cell(1).Value = data.StoreysName;
				volumebreakdown.Row(12).Cell(2).Value = data.Storeys;

				volumebreakdown.Row(13).Cell(1).Value = data.NSAName;
				PopulateCellWithArea(data, volumebreakdown, 13, 2, data.NSA, true, out _);

				volumebreakdown.Row(14).Cell(1).Value = data.UnitsName;
				volumebreakdown.Row(14).Cell(2).Value = Math.Round(data.Units);

				volumebreakdown.Row(15).Cell(1).Value = data.ParkingName;
				// Both counts are rounded and concatenated around the resource text, so this cell
				// holds text rather than a number.
				volumebreakdown.Row(15).Cell(2).Value = Math.Round(data.RequiredParkingSpots) + Properties.Resources.forSpaces + Math.Round(data.ProvidedParkingSpots);

				// Row 17 only gets its value; column A is left as the template has it.
				PopulateCellWithArea(data, volumebreakdown, 17, 2, data.AvgUnitSize, true, out _);

				//adding picture

				IXLPicture picture = volumebreakdown.AddPicture(imagePath);
				// The picture is anchored at E3 and then sized to the summed height of rows 3 to
				// 16, because the loop bound to is exclusive.
				picture.MoveTo(volumebreakdown.Row(3).Cell(5));
				int from = 3;
				int to = 17;
				double rowHeight = 0;
				for (int i = from; i < to; i++)
				{
					rowHeight += volumebreakdown.Row(i).Height;
				}

				// Example: 14 rows of height 15 sum to 210, and times 1.33 that is 279.3, so
				// Height becomes 279. A 400 by 300 picture (ratio 0.75) then gets width 279 / 0.75
				// = 372, which keeps its aspect ratio.
				double totalHeight = rowHeight * 1.33;
				// The ratio is taken before Height is reassigned; otherwise it would be computed
				// from the new height.
				double pictureRatio = (double)picture.Height / picture.Width;
				picture.Height = (int)Math.Round(totalHeight);
				picture.Width = (int)Math.Round(picture.Height / pictureRatio);

				//adding custom column
				int customStatsRow = 18;
				// Custom stats fill one row each from row 18 down, with the name in bold in column
				// A and the value in column B.
				foreach (var stat in data.CustomStats)
				{
					volumebreakdown.Row(customStatsRow).Cell(1).Value = stat.Name;
					volumebreakdown.Row(customStatsRow).Cell(1).Style.Font.SetBold(true);
					switch (stat.StatSuffix)
					{
						// Unset and None share a branch that writes Value unchanged and, when
						// DecimalDigits is set, a fixed-decimal number format.
						case ExcelCustomStatType.Unset:
						case ExcelCustomStatType.None:
							volumebreakdown.Row(customStatsRow).Cell(2).Value = stat.Value;
							if (stat.DecimalDigits != null)
							{
								// Formatting zero with the Fn specifier yields the pattern itself:
								// DecimalDigits 2 gives 0.00 and 0 gives 0. The invariant culture
								// keeps the dot as decimal separator whatever the machine locale.
								string decimalFormatter = 0.ToString("F" + stat.DecimalDigits.Value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
								volumebreakdown.Row(customStatsRow).Cell(2).Style.NumberFormat.Format = decimalFormatter;
							}
							break;
						case ExcelCustomStatType.Length:
							// The typed branches skip a null Value entirely, which leaves column B
							// of that row empty.
							if (stat.Value != null)
							{
								// Length and area stats go through PopulateCellWithArea, so they
								// are converted and take two columns when both unit systems are
								// shown.
								PopulateCellWithArea(data, volumebreakdown, customStatsRow, 2, (double)stat.Value, false, out _);
							}
							break;
						case ExcelCustomStatType.Area:
							if (stat.Value != null)
							{
								PopulateCellWithArea(data, volumebreakdown, customStatsRow, 2, (double)stat.Value, true, out _);
							}
							break;
						case ExcelCustomStatType.Percentage:
							if (stat.Value != null)
							{
								// Stored as a fraction for the % format, the same way as BCR
								// above.
								volumebreakdown.Row(customStatsRow).Cell(2).Value = (double)stat.Value / 100;
								volumebreakdown.Row(customStatsRow).Cell(2).Style.NumberFormat.Format = percentageFormat;
							}
							break;
						case ExcelCustomStatType.Dollar:
							if (stat.Value != null)
							{
								volumebreakdown.Row(customStatsRow).Cell(2).Value = (double)stat.Value;
								volumebreakdown.Row(customStatsRow).Cell(2).Style.NumberFormat.Format = dollarFormat;
							}
							break;
						case ExcelCustomStatType.Euro:
							if (stat.Value != null)
							{
								volumebreakdown.Row(customStatsRow).Cell(2).Value = (double)stat.Value;
								volumebreakdown.Row(customStatsRow).Cell(2).Style.NumberFormat.Format = euroFormat;
							}
							break;
						default:
							break;
					}
					customStatsRow++;
				}

				// Custom stats end at row 17 + count, so starting at 20 + count leaves two blank
				// rows. Example: 3 stats fill rows 18 to 20, and the unit mix starts at row 23.
				int row = 20 + data.CustomStats.Count;

				// Mise en page unit mix
				PopulateUnitMix(volumebreakdown, ref row, data.UnitMix);
				// Each helper moves row past what it wrote; these increments add one blank row
				// between tables.
				row++;

				// Mise en page justification tableau
				PopulateJustificationTable(volumebreakdown, ref row, data);
				row++;

				// Mise en page scroll
				foreach (var site in data.Sites)
				{
					// Sites append one after another, each starting where the previous site's
					// block ended.
					PopulateScrollue(volumebreakdown, ref row, data, site);
				}

				int lastColManu = ComputeManuColumnNb(data);
				// Widens column B onward to 15 over as many columns as the per-site use tables
				// need, plus one group of unit columns. ComputeManuColumnNb returns 0 when no stat
				// is shown.
				for (var col = 2; col <= lastColManu + data.GetDiplayedUnitsHeadersArea().Count; col++)
				{
					volumebreakdown.Column(col).Width = 15;
				}

				#region details
				//Onglet détails
				workbook.Worksheets.TryGetWorksheet(Properties.Resources.secondSheet, out var detailSheet);

				// The detail sheet opens with a two-row header that has one merged group per shown
				// stat, in the order TFA, GFA, NSA, each group as wide as the unit header list and
				// starting at column B.
				List<string> unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
				int firstRow = 2;
				int firstCol = 2;
				int numberOfStats = 0;
				if (data.ShowTFA)
				{
					detailSheet.Row(firstRow).Cell(firstCol).Value = data.TFAName;
					// Example: with two unit headers the TFA group spans B2:C2, and firstCol then
					// moves to D for the next stat.
					IXLRange rangeTFA = detailSheet.Range(firstRow, firstCol, firstRow, firstCol + unitsHeadersArea.Count - 1);
					rangeTFA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

					firstCol += unitsHeadersArea.Count;
					numberOfStats += 1;
				}
				if (data.ShowGFA)
				{
					detailSheet.Row(firstRow).Cell(firstCol).Value = data.GFAName;
					IXLRange rangeGFA = detailSheet.Range(firstRow, firstCol, firstRow, firstCol + unitsHeadersArea.Count - 1);
					rangeGFA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

					firstCol += unitsHeadersArea.Count;
					numberOfStats += 1;
				}
				if (data.ShowNSA)
				{
					detailSheet.Row(firstRow).Cell(firstCol).Value = data.NSAName;
					IXLRange rangeNSA = detailSheet.Range(firstRow, firstCol, firstRow, firstCol + unitsHeadersArea.Count - 1);
					rangeNSA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

					firstCol += unitsHeadersArea.Count;
					numberOfStats += 1;
				}

				firstRow++;
				firstCol = 2;
				List<string> unitsHeaders = data.GetDiplayedUnitsHeadersArea();
				// The second header row repeats the unit headers once per shown stat, under the
				// merged groups above.
				for (var i = 0; i < numberOfStats; i++)
				{
					for (var j = 0; j < unitsHeaders.Count; j++)
					{
						var cell = detailSheet.Row(firstRow).Cell(firstCol);
						var headerUnit = unitsHeaders[j];

						cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
							.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();
						cell.Value = headerUnit;

						firstCol++;
					}
				}

				firstRow++;

				//Total
				var total = firstRow;
				// total keeps the first data row so the stripe loop further down knows where to
				// begin. The three sums stay in the request's input unit and are converted only
				// when the total row is written.
				var totalInMetersTFA = 0f;
				var totalInMetersGFA = 0f;
				var totalInMetersNSA = 0f;

				foreach (var space in data.BuildingSpaceDistributions)
				{
					//Building Space Use
					var el = data.BuildingSpaceUses.Where(u => u.Id == space.SpaceUseId).FirstOrDefault();
					string color;
					bool includeInTFA = true;
					bool includeInGFA = true;
					double efficiency;
					double sellEfficiency;
					// Each distribution is matched to a building space use by id, falling back to
					// the parking uses; an id found in neither list leaves parkSpace null, and the
					// property reads below then throw.
					if (el != null)
					{
						color = el.Color;
						includeInTFA = el.IncludeInTFA;
						includeInGFA = el.IncludeInGFA;
						efficiency = el.Efficiency;
						sellEfficiency = el.SellEfficiency;
					}
					else
					{
						var parkSpace = data.ParkingSpaceUsesForBuildings.Where(u => u.Id == space.SpaceUseId).FirstOrDefault();
						color = parkSpace.Color;
						includeInTFA = parkSpace.IncludeInTFA;
						includeInGFA = parkSpace.IncludeInGFA;
						efficiency = parkSpace.Efficiency;
						sellEfficiency = parkSpace.SellEfficiency;
					}

					detailSheet.Row(firstRow).Cell(1).Value = space.Name;
					detailSheet.Row(firstRow).Cell(1).Style.Fill.BackgroundColor = XLColor.FromHtml(color);
					int colNumber = 2;
					if (data.ShowTFA)
					{
						// TFA takes the full area when the use is included and 0 otherwise. GFA
						// and NSA also need includeInTFA and includeInGFA, and they apply
						// efficiency and sell efficiency as percentages. Example: an area of 1000
						// with efficiency 90 and sell efficiency 80 gives 1000, 900 and 800.
						float tfa = includeInTFA ? (float)(space.AreaOrAmount * 1) : 0;
						// colNumber is passed in and then overwritten through out, so each stat's
						// cells follow the previous stat's cells on the same row.
						PopulateCellWithArea(data, detailSheet, firstRow, colNumber, tfa, true, out colNumber);
						totalInMetersTFA += tfa;
					}
					if (data.ShowGFA)
					{
						var gfa = includeInTFA && includeInGFA ? (float)(space.AreaOrAmount * efficiency / 100) : 0;
						PopulateCellWithArea(data, detailSheet, firstRow, colNumber, gfa, true, out colNumber);
						totalInMetersGFA += gfa;
					}
					if (data.ShowNSA)
					{
						var nsa = includeInTFA && includeInGFA ? (float)(space.AreaOrAmount * sellEfficiency / 100) : 0;
						PopulateCellWithArea(data, detailSheet, firstRow, colNumber, nsa, true, out colNumber);
						totalInMetersNSA += nsa;
					}

					firstRow++;
				}

				detailSheet.Row(firstRow).Cell(1).Value = Properties.Resources.total;
				firstCol = 2;
				if (data.ShowTFA)
				{
					PopulateCellWithArea(data, detailSheet, firstRow, firstCol, totalInMetersTFA, true, out firstCol);
				}
				if (data.ShowGFA)
				{
					PopulateCellWithArea(data, detailSheet, firstRow, firstCol, totalInMetersGFA, true, out firstCol);
				}
				if (data.ShowNSA)
				{
					PopulateCellWithArea(data, detailSheet, firstRow, firstCol, totalInMetersNSA, true, out firstCol);
				}

				// firstCol now points one past the last total cell, so the border spans from
				// column A through the last value column.
				var totalRow = detailSheet.Range(firstRow, 1, firstRow, firstCol - 1);
				totalRow.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

				// Stripes every other data row from the first one, from column B onward; the bound
				// stops before the total row at firstRow.
				for (var i = total; i < firstRow; i += 2)
				{
					detailSheet.Range(i, 2, i, firstCol - 1).Style.Fill.SetBackgroundColor(XLColor.FromHtml(colorGray));
				}

				// At least columns A to C are widened, even when few stats are shown.
				for (var i = 1; i <= Math.Max(firstCol, 3); i++)
				{
					detailSheet.Column(i).Width = 15;
				}

				// Title bars of the land tables span 5 columns when exactly two unit headers are
				// shown, and 4 otherwise.
				int columnEachParkingSpace = unitsHeadersArea.Count == 2 ? 5 : 4;
				firstRow += 2;
				// Each land table is a title bar followed by a distribution table.
				// PopulateDistributionTable leaves firstRow one past its total row, and the
				// increment after it adds a blank row.
				PopulateScrollueBuildingSite(detailSheet, ref firstRow, Properties.Resources.siteAreas, columnEachParkingSpace);
				PopulateDistributionTable(data, detailSheet, data.LandSpaceDistributions, ref firstRow);
				firstRow++;

				PopulateScrollueBuildingSite(detailSheet, ref firstRow, Properties.Resources.buildAreaOnly, columnEachParkingSpace);
				PopulateDistributionTable(data, detailSheet, data.LandSpaceDistributionsBuildableOnly, ref firstRow);
				firstRow++;

				// Unlike the tables above, each lot writes its raw AreaOrAmount in column B with
				// no unit conversion, number format, stripe or total.
				if (data.LandSpaceDistributionsLots.Count > 0)
				{
					PopulateScrollueBuildingSite(detailSheet, ref firstRow, Properties.Resources.lots, columnEachParkingSpace);
					foreach (var land in data.LandSpaceDistributionsLots)
					{
						var surface = data.LandUses.Where(u => u.Id == land.SpaceUseId).FirstOrDefault();
						if (surface != null)
						{
							var colorLand = surface.Color;
							var cell = detailSheet.Row(firstRow).Cell(1);
							cell.Value = land.Name;
							cell.Style.Fill.BackgroundColor = XLColor.FromHtml(colorLand);
							cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
							var areaCell = detailSheet.Row(firstRow).Cell(2);
							areaCell.Value = land.AreaOrAmount;
						}
						else
						{
							// A lot whose use id is in neither LandUses nor
							// ParkingSpaceUsesForLands throws when its color is read.
							var parkingSurface = data.ParkingSpaceUsesForLands.Where(u => u.Id == land.SpaceUseId).FirstOrDefault();
							var colorLand = parkingSurface.Color;
							var cell = detailSheet.Row(firstRow).Cell(1);
							cell.Value = land.Name;
							cell.Style.Fill.BackgroundColor = XLColor.FromHtml(colorLand);
							cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
							var areaCell = detailSheet.Row(firstRow).Cell(2);
							areaCell.Value = land.AreaOrAmount;
						}
						firstRow++;
					}
				}
				#endregion

				// Before saving, the summary sheet is made active, scrolled to A1 and given a
				// selection on the row after its last table.
				volumebreakdown.SetTabActive();
				volumebreakdown.SheetView.TopLeftCellAddress = volumebreakdown.Row(1).Cell(1).Address;
				volumebreakdown.Row(row).Cell(1).Select();

				workbook.SaveAs(saveOnlyPath);
			}

			return saveOnlyPath;
		}

		/// <summary>
		/// Writes a land distribution table at lastRow: a header row of unit names plus a
		/// percentage header, one row per distribution, and a total row. It leaves lastRow one past
		/// the total. Each name cell is filled with its land use color, falling back to the parking
		/// land uses, and an id in neither list throws. Area cells begin at column B, and the
		/// percentage goes into the column that PopulateCellWithArea returns, right after the last
		/// area cell.
		/// </summary>
		private static void PopulateDistributionTable(GenerateExcelRequest data, IXLWorksheet detailSheet, List<ExcelSpaceDistribution> platesDistributions, ref int lastRow)
		{
			List<string> unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
			var col = 2;
			for (var i = 0; i < unitsHeadersArea.Count; i++)
			{
				var cell = detailSheet.Row(lastRow).Cell(col);
				var headerUnit = unitsHeadersArea[i];
				cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
					.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();
				cell.Value = headerUnit;
				col++;
			}
			// col ends one past the percentage header, and it bounds the stripe range below.
			var cellPercentage = detailSheet.Row(lastRow).Cell(col);
			cellPercentage.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
				.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();
			cellPercentage.Value = Properties.Resources.percentage;
			col++;
			lastRow++;

			var firstTableRow = lastRow;
			var totalInMeters = 0.0;
			foreach (var plate in platesDistributions)
            {
				// Trouver la couleur ayant le même uuid
				var surface = data.LandUses.Where(u => u.Id == plate.SpaceUseId).FirstOrDefault();
				string color;
				if (surface != null)
				{
					color = surface.Color;
				}
				else
				{
					var parkingSurface = data.ParkingSpaceUsesForLands.Where(u => u.Id == plate.SpaceUseId).FirstOrDefault();
					color = parkingSurface.Color;
				}

				var cell = detailSheet.Row(lastRow).Cell(1);
				cell.Value = plate.Name;
				cell.Style.Fill.BackgroundColor = XLColor.FromHtml(color);
				cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				PopulateCellWithArea(data, detailSheet, lastRow, 2, plate.AreaOrAmount, true, out int percentageCol);
				var perCol = detailSheet.Row(lastRow).Cell(percentageCol);
				// Percent is divided by 100 for the % format: 37.5 shows as 37.50 %.
				perCol.Value = (plate.Percent / 100);
				perCol.Style.NumberFormat.Format = percentageFormat;
				// The total sums raw input-unit areas, and it is converted once when written; no
				// percentage total is written.
				totalInMeters += plate.AreaOrAmount;
				lastRow++;
			}

			var cellTotal = detailSheet.Row(lastRow).Cell(1);
			cellTotal.Value = Properties.Resources.total;
			PopulateCellWithArea(data, detailSheet, lastRow, 2, totalInMeters, true, out int totalLastCol);
			var totalRow = detailSheet.Range(lastRow, 1, lastRow, totalLastCol - 1);
			totalRow.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

			for (var i = firstTableRow; i < lastRow; i += 2)
			{
				detailSheet.Range(i, 2, i, col - 1).Style.Fill.SetBackgroundColor(XLColor.FromHtml(colorGray));
			}

			lastRow++;
		}

		// Récupère la hauteur max de toutes les parties de bâtiment
		private static float GetMaxBuildingHeight(ExcelBuilding building)
		{
			// Only top-level parts that are not underground are measured, and their subparts are
			// measured without any IsUnderground check. A building with no such part gives 0.
			var maxHeight = 0.0f;

			foreach (ExcelBuildingPart part in building.Parts)
			{
				if (!part.IsUnderground)
				{
					maxHeight = Math.Max(maxHeight, GetMaxBuildingHeight(part, 0));
				}
			}

			return maxHeight;
		}

		// Récupère la hauteur max d'une partie de bâtiment
		private static float GetMaxBuildingHeight(ExcelBuildingPart part, float parentHeight)
		{
			// Sums FloorHeight over floors 1 to NumberOfFloors and adds the height below this
			// part; each subpart is stacked on top, and the tallest stack wins. Example: a part
			// with two floors of 3 reaches 6, and a subpart with one floor of 4 reaches 10, so 10
			// is returned.
			var currentHeight = 0.0f;

			for (var floorStartLevel = 1; floorStartLevel <= part.NumberOfFloors; floorStartLevel++)
			{
				var floor = part.GetFloorAtLevel(floorStartLevel);
				currentHeight += floor.FloorHeight;
			}

			var parentAndChildHeight = parentHeight + currentHeight;
			var maxHeight = parentAndChildHeight;
			foreach (var subpart in part.Parts)
			{
				maxHeight = Math.Max(maxHeight, GetMaxBuildingHeight(subpart, parentAndChildHeight));
			}

			return maxHeight;
		}

		// Justification des surfaces
		private static void PopulateJustificationTable(IXLWorksheet detailSheet, ref int lastRow, GenerateExcelRequest data)
		{
			var unitsVolume = data.GetAreaUnitFromPlanaryInput();
			// With no sites nothing is written and lastRow stays unchanged, so the caller's
			// increment yields only a blank row.
			if (data.Sites.Count > 0)
			{
				List<string> unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
				// The column just after the unit columns, which holds the merged sites-total
				// header; with two unit headers that is column D.
				int firstCol = 1 + unitsHeadersArea.Count + 1;

				// The site and total headers are merged over two rows. The area header is merged
				// across the unit columns of the first row only, and the second row gets the unit
				// names.
				IXLRange rangeSite = detailSheet.Range(lastRow, 1, lastRow + 1, 1);
				IXLRange rangeArea = detailSheet.Range(lastRow, 2, lastRow, 2 + unitsHeadersArea.Count - 1);
				IXLRange rangeTotalArea = detailSheet.Range(lastRow, firstCol, lastRow + 1, firstCol);
				rangeSite.Merge().Style.Font.SetBold();
				rangeArea.Merge().Style.Font.SetBold();
				rangeTotalArea.Merge().Style.Font.SetBold();
				rangeSite.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				rangeArea.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				rangeTotalArea.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				rangeSite.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
				rangeArea.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
				rangeTotalArea.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
				rangeSite.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				rangeArea.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				rangeTotalArea.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				rangeSite.Value = Properties.Resources.site;
				rangeArea.Value = Properties.Resources.unitSquare;
				rangeTotalArea.Value = Properties.Resources.sitesTotal;
				lastRow++;

				for (var i = 0; i < unitsHeadersArea.Count; i++)
				{
					var cell = detailSheet.Row(lastRow).Cell(2 + i);
					var headerUnit = unitsHeadersArea[i];
					cell.Style.Font.SetBold();
					cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
					cell.Value = headerUnit;
				}
				lastRow++;

				// Odd positions (first, third and so on) are striped, from column A through the
				// total column.
				int index = 1;
				foreach (var site in data.Sites)
				{
					var c = detailSheet.Row(lastRow).Cell(1);
					c.Value = site.Name;
					PopulateCellWithArea(data, detailSheet, lastRow, 2, (double)site.Area, true, out _);

					if ((index % 2) == 1)
					{
						detailSheet.Range(lastRow, 1, lastRow, firstCol).Style.Fill.SetBackgroundColor(XLColor.FromHtml(colorGray));
					}

					lastRow++;
					index++;
				}
			}
		}

		// Scrollue a la fin
		private static void PopulateScrollue(IXLWorksheet detailSheet, ref int lastRow, GenerateExcelRequest data, ExcelSite site)
		{
			// Writes one block per site: a title bar seven columns wide, then a building-height
			// table with one row per building. When the site has buildings, the per-site use table
			// and one floor table per building follow.
			PopulateScrollueBuildingSite(detailSheet, ref lastRow, site.Name, 7);

			detailSheet.Row(lastRow).Cell(1).Value = Properties.Resources.unitTypes;
			// The column A header merges over both header rows; the length header spans the unit
			// columns of the first row, and the unit names go in the second row.
			var rangeCellSite = detailSheet.Range(lastRow, 1, lastRow + 1, 1);
			rangeCellSite.Merge().Style.Font.SetBold();
			rangeCellSite.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
				.Alignment.SetVertical(XLAlignmentVerticalValues.Center)
				.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

			detailSheet.Row(lastRow).Cell(2).Value = Properties.Resources.unit2;
			detailSheet.Row(lastRow).Cell(2).Style.Font.SetBold();
			List<string> unitsHeadersLength = data.GetDiplayedUnitsHeadersLength();
			var mergedHeaderRange = detailSheet.Range(lastRow, 2, lastRow, 2 + unitsHeadersLength.Count - 1);
			mergedHeaderRange.Merge()
				.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
				.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

			lastRow++;

			for (var i = 0; i < unitsHeadersLength.Count; i++)
			{
				var cell = detailSheet.Row(lastRow).Cell(2 + i);
				var headerUnit = unitsHeadersLength[i];
				cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
					.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				cell.Style.Font.SetBold();
				cell.Value = headerUnit;
			}

			lastRow++;

			var index = 1;
			foreach (var building in site.Buildings)
			{
				detailSheet.Row(lastRow).Cell(1).Value = building.Name;
				// Height is the tallest above-ground stack from GetMaxBuildingHeight, written
				// through the length path.
				var buildingHeight = GetMaxBuildingHeight(building);

				PopulateCellWithArea(data, detailSheet, lastRow, 2, buildingHeight, false, out _);

				if ((index % 2) == 1)
				{
					detailSheet.Range(lastRow, 1, lastRow, 2 + unitsHeadersLength.Count - 1).Style.Fill.SetBackgroundColor(XLColor.FromHtml(colorGray));
				}

				index++;
				lastRow++;
			}

			// One blank row separates the height table from the detail tables.
			lastRow++;
			if (site.Buildings.Count > 0)
			{
				PopulateScrollueBuildingsSite(detailSheet, ref lastRow, data, site);
				lastRow++;
				PopulateScrollueBuildingSpaceSite(detailSheet, ref lastRow, data, site);
			}
		}

		/// <summary>
		/// Counts the value columns of a per-building use table as unit headers × space uses
		/// (building plus parking) × shown stats. Example: 2 headers, 3 building uses and 1 parking
		/// use, and all three stats give 2 × 4 × 3 = 24. Callers add 1 for title bars to cover
		/// column A.
		/// </summary>
		private static int ComputeManuColumnNb(GenerateExcelRequest data)
		{
			List<string> unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
			int sizeBuildinSpace = data.BuildingSpaceUses.Count + data.ParkingSpaceUsesForBuildings.Count;
			int stats = 0;
			if (data.ShowTFA)
			{
				stats += 1;
			}
			if (data.ShowGFA)
			{
				stats += 1;
			}
			if (data.ShowNSA)
			{
				stats += 1;
			}
			var totalNumberOfCellsNeededForAreas = (unitsHeadersArea.Count * sizeBuildinSpace * stats);
			return totalNumberOfCellsNeededForAreas;
		}

		/// <summary>
		/// Converts lengthValue from the request's input length unit to unit with UnitsNet and
		/// stores it as float. It uses the ft pattern for feet and the metric pattern for anything
		/// else. Example: 3 metres shown in feet is about 9.84.
		/// </summary>
		static void PopulateCellLength(GenerateExcelRequest data, IXLWorksheet detailSheet, int lastRow, int lastCol, LengthUnit unit, double lengthValue)
		{
			var cell = detailSheet.Row(lastRow).Cell(lastCol);
			if (unit == LengthUnit.Foot)
			{
				cell.Style.NumberFormat.Format = lengthFeetFormat;
			}
			else
			{
				cell.Style.NumberFormat.Format = lengthMetresFormat;
			}

			var lengthInputUnit = data.GetLengthUnitFromPlanaryInput();
			cell.Value = (float)Length.From((QuantityValue)lengthValue, lengthInputUnit).As(unit);
		}

		/// <summary>
		/// The area counterpart of PopulateCellLength: 10 square metres written in square feet is
		/// about 107.64.
		/// </summary>
		static void PopulateCellArea(GenerateExcelRequest data, IXLWorksheet detailSheet, int lastRow, int lastCol, AreaUnit unit, double areaValue)
		{
			var cell = detailSheet.Row(lastRow).Cell(lastCol);
			if (unit == AreaUnit.SquareFoot)
			{
				cell.Style.NumberFormat.Format = areaFeetFormat;
			}
			else
			{
				cell.Style.NumberFormat.Format = areaMetresFormat;
			}

			var areaInputUnit = data.GetAreaUnitFromPlanaryInput();
			cell.Value = (float)Area.From((QuantityValue)areaValue, areaInputUnit).As(unit);
		}

		/// <summary>
		/// Writes a three-column unit mix table (type, count, percentage) under a merged title row.
		/// An empty list writes nothing and leaves lastRow unchanged.
		/// </summary>
		private static void PopulateUnitMix(IXLWorksheet detailSheet, ref int lastRow, List<ExcelUnitMix> units)
		{
			if (units.Count > 0)
			{
				IXLRange rangeUnitMixHeader = detailSheet.Range(lastRow, 1, lastRow, 3);
				rangeUnitMixHeader.Merge().Style.Font.SetBold();
				rangeUnitMixHeader.Value = Properties.Resources.unitMixHeader;
				rangeUnitMixHeader.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
				.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				lastRow++;

				detailSheet.Row(lastRow).Cell(1).Style.Font.SetBold();
				detailSheet.Row(lastRow).Cell(2).Style.Font.SetBold();
				detailSheet.Row(lastRow).Cell(3).Style.Font.SetBold();
				detailSheet.Row(lastRow).Cell(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				detailSheet.Row(lastRow).Cell(2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				detailSheet.Row(lastRow).Cell(3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				detailSheet.Row(lastRow).Cell(1).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				detailSheet.Row(lastRow).Cell(2).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				detailSheet.Row(lastRow).Cell(3).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
				detailSheet.Row(lastRow).Cell(1).Value = Properties.Resources.unitTypes;
				detailSheet.Row(lastRow).Cell(2).Value = Properties.Resources.totalUnits;
				detailSheet.Row(lastRow).Cell(3).Value = Properties.Resources.percentage;
				lastRow++;

				var i = 1;
				foreach (var unit in units)
				{
					detailSheet.Row(lastRow).Cell(1).Value = unit.Name;
					detailSheet.Row(lastRow).Cell(2).Value = unit.Count;
					detailSheet.Row(lastRow).Cell(2).Style.NumberFormat.Format = Properties.Resources.decimalFormat;
					// Percentage is divided by 100 for the % format.
					detailSheet.Row(lastRow).Cell(3).Value = (double)(unit.Percentage / 100);
					detailSheet.Row(lastRow).Cell(3).Style.NumberFormat.Format = percentageFormat;
					// Inserting a row below each written row pushes any content already beneath,
					// including template rows, down by one per unit, and the next unit is written
					// on the inserted row.
					detailSheet.Row(lastRow).InsertRowsBelow(1);

					if ((i % 2) == 1)
					{
						detailSheet.Range(lastRow, 1, lastRow, 3).Style.Fill.SetBackgroundColor(XLColor.FromHtml(colorGray));
					}
					lastRow++;
					i++;
				}
			}
		}

		/// <summary>
		/// Writes a title bar: the name in column A merged through column firstCell, bold 12 pt on
		/// light gray, then moves lastRow down one row. The name is set before merging, so it stays
		/// in the top-left cell of the merged range.
		/// </summary>
		private static void PopulateScrollueBuildingSite(IXLWorksheet detailSheet, ref int lastRow, string name, int firstCell)
		{
			detailSheet.Row(lastRow).Cell(1).Value = name;
			IXLRange rangeBuilding = detailSheet.Range(lastRow, 1, lastRow, firstCell);
			rangeBuilding.Merge().Style.Font.SetBold().Font.FontSize = 12;
			rangeBuilding.Style.Fill.BackgroundColor = XLColor.LightGray;
			rangeBuilding.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
			lastRow++;
		}

		/// <summary>
		/// Writes the per-site table: one row per building and one column group per space use for
		/// each shown stat. It sits under a title bar, a stat header row and a two-row use header.
		/// The title is written afterwards on the reserved first row; because the local titleRow is
		/// passed by ref, that call leaves lastRow where it is.
		/// </summary>
		private static void PopulateScrollueBuildingsSite(IXLWorksheet detailSheet, ref int lastRow, GenerateExcelRequest data, ExcelSite site)
		{
			var titleRow = lastRow;
			lastRow++;
			List<string> unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
			int sizeBuildinSpace = data.BuildingSpaceUses.Count + data.ParkingSpaceUsesForBuildings.Count;
			var totalNumberOfCellsNeededForAreas = (unitsHeadersArea.Count * sizeBuildinSpace) - 1;

			int lastCol = 2;
			if (data.ShowTFA)
			{
				detailSheet.Row(lastRow).Cell(lastCol).Value = data.TFAName;
				IXLRange rangeTFA = detailSheet.Range(lastRow, lastCol, lastRow, lastCol + totalNumberOfCellsNeededForAreas);
				rangeTFA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
					.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

				lastCol += totalNumberOfCellsNeededForAreas + 1;
			}
			if (data.ShowGFA)
			{
				detailSheet.Row(lastRow).Cell(lastCol).Value = data.GFAName;
				IXLRange rangeGFA = detailSheet.Range(lastRow, lastCol, lastRow, lastCol + totalNumberOfCellsNeededForAreas);
				rangeGFA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
					.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

				lastCol += totalNumberOfCellsNeededForAreas + 1;
			}
			if (data.ShowNSA)
			{
				detailSheet.Row(lastRow).Cell(lastCol).Value = data.NSAName;
				IXLRange rangeNSA = detailSheet.Range(lastRow, lastCol, lastRow, lastCol + totalNumberOfCellsNeededForAreas);
				rangeNSA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
					.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

				lastCol += totalNumberOfCellsNeededForAreas + 1;
			}
			// lastCol is now the last column of the last stat group, and it sets the stripe width.
			lastCol--;
			PopulateScrollueBuildingSite(detailSheet, ref titleRow, site.Name + Properties.Resources.siteBuildingsDetail, ComputeManuColumnNb(data) + 1);
			lastRow++;

			detailSheet.Row(lastRow).Cell(1).Value = Properties.Resources.zones;
			IXLRange rangeCellSite = detailSheet.Range(lastRow, 1, lastRow + 1, 1);
			rangeCellSite.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
			rangeCellSite.Style.Font.SetBold();
			rangeCellSite.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center)
				.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

			int headerCol = 2;
			if (data.ShowTFA)
			{
				PopulateBuildingsSpacesHeaderCells(data, detailSheet, lastRow, ref headerCol);
			}
			if (data.ShowGFA)
			{
				PopulateBuildingsSpacesHeaderCells(data, detailSheet, lastRow, ref headerCol);
			}
			if (data.ShowNSA)
			{
				PopulateBuildingsSpacesHeaderCells(data, detailSheet, lastRow, ref headerCol);
			}
			lastRow += 2;

			var firstRow = lastRow;
			int statCol = 2;
			int subTotalLastRow = 0;

			// Every stat fills the same building rows side by side; statCol carries on by ref to
			// where the previous stat stopped. The total row returned by the last call becomes
			// lastRow.
			if (data.ShowTFA)
			{
				subTotalLastRow = PopulateBuildingSpaceForStat(data, site, detailSheet, lastRow, ExcelStatsToInclude.TFA, ref statCol);
			}
			if (data.ShowGFA)
			{
				subTotalLastRow = PopulateBuildingSpaceForStat(data, site, detailSheet, lastRow, ExcelStatsToInclude.GFA, ref statCol);
			}
			if (data.ShowNSA)
			{
				subTotalLastRow = PopulateBuildingSpaceForStat(data, site, detailSheet, lastRow, ExcelStatsToInclude.NSA, ref statCol);
			}
			lastRow = subTotalLastRow;
			var lastRowFinal = lastRow;
			// Stripes run every other row from the first building row, up to but not including the
			// total row of the last stat.
			for (var i = firstRow; i < lastRowFinal; i += 2)
			{
				detailSheet.Range(i, 1, i, lastCol).Style.Fill.SetBackgroundColor(XLColor.FromHtml(colorGray));
			}
			lastRow++;
		}

		/// <summary>
		/// Writes one column group per space use, building uses first and then parking uses, which
		/// is the index order the value tables use. Each use name is merged over the unit columns
		/// in lastRow and filled with its color, and the unit names go in lastRow + 1. lastCol
		/// moves past all groups, by uses × headers.
		/// </summary>
		private static void PopulateBuildingsSpacesHeaderCells(GenerateExcelRequest data, IXLWorksheet detailSheet, int lastRow, ref int lastCol)
		{
			var unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
			var buildingSpaces = new List<Tuple<string, string>>();
			foreach (var b in data.BuildingSpaceUses)
			{
				buildingSpaces.Add(new Tuple<string, string>(b.Name, b.Color));
			}
			foreach (var b in data.ParkingSpaceUsesForBuildings)
			{
				buildingSpaces.Add(new Tuple<string, string>(b.Name, b.Color));
			}
			foreach (var b in buildingSpaces)
			{
				detailSheet.Row(lastRow).Cell(lastCol).Value = b.Item1;
				IXLRange rangeHeaderBuilding = detailSheet.Range(lastRow, lastCol, lastRow, lastCol + unitsHeadersArea.Count - 1);
				rangeHeaderBuilding.Merge().Style.Fill.SetBackgroundColor(XLColor.FromHtml(b.Item2));
				rangeHeaderBuilding.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
								.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

				for (var i = 0; i < unitsHeadersArea.Count; i++)
				{
					var cell = detailSheet.Row(lastRow + 1).Cell(lastCol + i);
					var headerUnit = unitsHeadersArea[i];
					cell.Style.Font.SetBold();
					cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
					cell.Value = headerUnit;
				}
				lastCol += unitsHeadersArea.Count;
			}
		}

		/// <summary>
		/// Fills one stat's block from lastCol: one row per building, then a subtotal row per use
		/// and a total row, and returns the total row. lastCol is left where the last building row
		/// stopped, which is where the next stat's block begins.
		/// </summary>
		private static int PopulateBuildingSpaceForStat(GenerateExcelRequest data, ExcelSite site, IXLWorksheet detailSheet, int startingRow, ExcelStatsToInclude currentStat, ref int lastCol)
		{
			var unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
			int sizeBuildinSpace = data.BuildingSpaceUses.Count + data.ParkingSpaceUsesForBuildings.Count;

			var columnTotals = new double[sizeBuildinSpace];
			var lastColumnBeforeZones = lastCol;
			foreach (var building in site.Buildings)
			{
				lastCol = lastColumnBeforeZones;
				var buildingCell = detailSheet.Row(startingRow).Cell(1);
				buildingCell.Value = building.Name;

				// Entries are paired by position with columnTotals and the header groups, in the
				// dictionary's enumeration order. An id present in both use lists gives a single
				// entry, so fewer groups are filled than columnTotals has slots.
				var buildingSpaceConfigurations = GetBuildingSpaceConfigurationForBuilding(data.BuildingSpaceUses, data.ParkingSpaceUsesForBuildings, building, currentStat);

				var i = 0;
				foreach (var configuration in buildingSpaceConfigurations)
				{
					// Zero or negative values leave their group empty. The skip keeps later groups
					// aligned only while the header count equals the number of cells
					// PopulateCellWithArea writes.
					if (configuration.Value > 0)
					{
						PopulateCellWithArea(data, detailSheet, startingRow, lastCol, configuration.Value, true, out lastCol);
						columnTotals[i++] += configuration.Value;
					}
					else
					{
						lastCol += unitsHeadersArea.Count;
						i++;
					}

				}
				startingRow++;
			}
			// Population la rangée du total par colonne
			detailSheet.Row(startingRow).Cell(1).Value = Properties.Resources.subTotal;
			for (var i = 0; i < columnTotals.Length; i++)
			{
				// Subtotals are placed by computed position rather than by a running column: use i
				// starts at lastColumnBeforeZones + i × header count.
				PopulateCellWithArea(data, detailSheet, startingRow, lastColumnBeforeZones + (i * unitsHeadersArea.Count), columnTotals[i], true, out _);
			}

			startingRow++;
			detailSheet.Row(startingRow).Cell(1).Value = Properties.Resources.total;
			var totalAllBuildings = 0.0;
			foreach (var i in columnTotals)
			{
				totalAllBuildings += i;
			}
			// The grand total sits under the last use's group. Example: start column 2, 4 uses and
			// 2 headers give column 2 + 3 × 2 = 8.
			var lastColTotal = lastColumnBeforeZones + ((sizeBuildinSpace - 1) * unitsHeadersArea.Count);
			PopulateCellWithArea(data, detailSheet, startingRow, lastColTotal, totalAllBuildings, true, out int newLastCol);
			var totalRow = detailSheet.Range(startingRow, 1, startingRow, newLastCol - 1);
			totalRow.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

			for (var j = 0; j < unitsHeadersArea.Count; j++)
			{
				var headerUnitCell = detailSheet.Row(startingRow).Cell(lastColTotal + j);
				headerUnitCell.Style.Font.SetBold();
			}

			return startingRow;
		}

		/// <summary>
		/// For each building of the site, writes a floor-by-floor table. It has a title bar, a stat
		/// header row and a two-row use header, then the section and level rows from
		/// PopulateScrollueBuildingForStat, one shown stat beside the next.
		/// </summary>
		private static void PopulateScrollueBuildingSpaceSite(IXLWorksheet detailSheet, ref int lastRow, GenerateExcelRequest data, ExcelSite site)
		{
			List<string> unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
			int sizeBuildinSpace = data.BuildingSpaceUses.Count + data.ParkingSpaceUsesForBuildings.Count;
			var totalNumberOfCellsNeededForAreas = (unitsHeadersArea.Count * sizeBuildinSpace) - 1;

			foreach (var building in site.Buildings)
			{
				PopulateScrollueBuildingSite(detailSheet, ref lastRow, building.Name + Properties.Resources.buildingSpaceDetail, ComputeManuColumnNb(data) + 1);

				int lastCol = 2;
				if (data.ShowTFA)
				{
					detailSheet.Row(lastRow).Cell(lastCol).Value = data.TFAName;
					IXLRange rangeTFA = detailSheet.Range(lastRow, lastCol, lastRow, lastCol + totalNumberOfCellsNeededForAreas);
					rangeTFA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

					lastCol += totalNumberOfCellsNeededForAreas + 1;
				}
				if (data.ShowGFA)
				{
					detailSheet.Row(lastRow).Cell(lastCol).Value = data.GFAName;
					IXLRange rangeGFA = detailSheet.Range(lastRow, lastCol, lastRow, lastCol + totalNumberOfCellsNeededForAreas);
					rangeGFA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

					lastCol += totalNumberOfCellsNeededForAreas + 1;
				}
				if (data.ShowNSA)
				{
					detailSheet.Row(lastRow).Cell(lastCol).Value = data.NSAName;
					IXLRange rangeNSA = detailSheet.Range(lastRow, lastCol, lastRow, lastCol + totalNumberOfCellsNeededForAreas);
					rangeNSA.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Font.SetBold();

					lastCol += totalNumberOfCellsNeededForAreas + 1;
				}
				lastCol--;
				lastRow++;

				detailSheet.Row(lastRow).Cell(1).Value = Properties.Resources.floor;
				IXLRange rangeCellSite = detailSheet.Range(lastRow, 1, lastRow + 1, 1);
				rangeCellSite.Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				rangeCellSite.Style.Font.SetBold();
				rangeCellSite.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center)
					.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

				int headerCol = 2;
				if (data.ShowTFA)
				{
					PopulateBuildingsSpacesHeaderCells(data, detailSheet, lastRow, ref headerCol);
				}
				if (data.ShowGFA)
				{
					PopulateBuildingsSpacesHeaderCells(data, detailSheet, lastRow, ref headerCol);
				}
				if (data.ShowNSA)
				{
					PopulateBuildingsSpacesHeaderCells(data, detailSheet, lastRow, ref headerCol);
				}
				lastRow += 2;

				// statCol starts at 1, so only the first shown stat sees statCol == 1 and writes
				// section and level names in column A. Later stats start at the column the
				// previous stat left and write values only.
				var statCol = 1;
				var totalLastRow = 0;
				if (data.ShowTFA)
				{
					var otherTotalLastRow = lastRow;
					PopulateScrollueBuildingForStat(data, detailSheet, building, statCol == 1, ref otherTotalLastRow, ExcelStatsToInclude.TFA, lastCol, ref statCol);
					// Every stat covers the same rows, so the row count of the last one is kept.
					// lastRow then moves past its total row plus one blank row.
					totalLastRow = otherTotalLastRow - lastRow;
				}
				if (data.ShowGFA)
				{
					var otherTotalLastRow = lastRow;
					PopulateScrollueBuildingForStat(data, detailSheet, building, statCol == 1, ref otherTotalLastRow, ExcelStatsToInclude.GFA, lastCol, ref statCol);
					totalLastRow = otherTotalLastRow - lastRow;
				}
				if (data.ShowNSA)
				{
					var otherTotalLastRow = lastRow;
					PopulateScrollueBuildingForStat(data, detailSheet, building, statCol == 1, ref otherTotalLastRow, ExcelStatsToInclude.NSA, lastCol, ref statCol);
					totalLastRow = otherTotalLastRow - lastRow;
				}
				lastRow = lastRow + totalLastRow + 2;
			}
		}

		/// <summary>
		/// Writes one stat's values for each section of a building: a section name row, one row per
		/// level ordered by LevelNumber, and a subtotal row. After all sections comes a total row
		/// whose groups take their use colors. On return, lastRow is that total row.
		/// </summary>
		private static void PopulateScrollueBuildingForStat(GenerateExcelRequest data, IXLWorksheet detailSheet, ExcelBuilding building, bool showZoneName, ref int lastRow, ExcelStatsToInclude currentStat, int lastCol, ref int currentCol)
		{
			var unitsHeadersArea = data.GetDiplayedUnitsHeadersArea();
			int sizeBuildinSpace = data.BuildingSpaceUses.Count + data.ParkingSpaceUsesForBuildings.Count;

			var firstTotalRow = lastRow;
			// Compte les niveaux de chaque section de ce bâtiment
			var listOfSectionsInBuilding = GetNumberOfFloorsForBuilding(building, data.BuildingSpaceUses, data.ParkingSpaceUsesForBuildings, data.BuildingSections, currentStat);
			var firstCol = currentCol;
			// Total for this stat such as TFA, GFA or NSA
			var totalInMeters = new double[sizeBuildinSpace];
			foreach (var section in listOfSectionsInBuilding)
			{
				currentCol = firstCol;
				if (showZoneName)
				{
					var topCell = detailSheet.Row(lastRow).Cell(currentCol);
					topCell.Value = section.Section.Name;
					topCell.Style.Font.SetBold();
				}
				lastRow++;

				var totalInMetersPerFloor = new double[sizeBuildinSpace];

				// Sorting by LevelNumber puts underground (negative) levels first, whatever order
				// the parts were visited in.
				var listLevelByBuildingSpaceUse = section.Levels.ToList().OrderBy(b => b.Key.LevelNumber).ToList();

				foreach (var level in listLevelByBuildingSpaceUse)
				{
					currentCol = firstCol;
					if (showZoneName)
					{
						var floorCell = detailSheet.Row(lastRow).Cell(currentCol);
						floorCell.Value = level.Key.Name;
						currentCol++;
					}

					// Index i runs over the building uses and then the parking uses, matching the
					// header groups; a use that is absent or zero on a level leaves its group
					// empty.
					for (var i = 0; i < sizeBuildinSpace; i++)
					{
						string buildingSpaceUseId;
						if (i < data.BuildingSpaceUses.Count)
						{
							buildingSpaceUseId = data.BuildingSpaceUses[i].Id;
						}
						else
						{
							buildingSpaceUseId = data.ParkingSpaceUsesForBuildings[i - data.BuildingSpaceUses.Count].Id;
						}

						var surfaceForBuildingSpaceAreas = level.Value.Where(s => s.Id == buildingSpaceUseId).FirstOrDefault();

						if (surfaceForBuildingSpaceAreas != null && surfaceForBuildingSpaceAreas.Value > 0)
						{
							PopulateCellWithArea(data, detailSheet, lastRow, currentCol, surfaceForBuildingSpaceAreas.Value, true, out currentCol);
							totalInMetersPerFloor[i] += surfaceForBuildingSpaceAreas.Value;
							totalInMeters[i] += surfaceForBuildingSpaceAreas.Value;
						}
						else
						{
							currentCol += unitsHeadersArea.Count;
						}
					}
					lastRow++;
				}

				var subTotalCell = detailSheet.Row(lastRow).Cell(1);
				subTotalCell.Value = Properties.Resources.subTotal;

				// When this stat writes names, its subtotals start one column to the right of
				// them, so they line up with the level values.
				var newFirstCol = (showZoneName) ? firstCol + 1 : firstCol;
				// totalInMetersPerFloor holds sums across every level of the current section, not
				// of a single floor.
				for (var i = 0; i < totalInMetersPerFloor.Length; i++)
				{
					PopulateCellWithArea(data, detailSheet, lastRow, newFirstCol, totalInMetersPerFloor[i], true, out newFirstCol);
				}

				var total = detailSheet.Range(lastRow, 1, lastRow, newFirstCol - 1);
				total.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
				lastRow++;
			}

			// Stripes start at the first section name row and stop before the last subtotal row;
			// lastCol from the caller sets their width.
			var lastRowFinal = lastRow - 1;
			for (var i = firstTotalRow; i < lastRowFinal; i += 2)
			{
				detailSheet.Range(i, 1, i, lastCol).Style.Fill.SetBackgroundColor(XLColor.FromHtml(colorGray));
			}

			var totalCell = detailSheet.Row(lastRow).Cell(1);
			totalCell.Value = Properties.Resources.total;
			var finalCol = (showZoneName) ? firstCol + 1 : firstCol;
			for (var i = 0; i < totalInMeters.Length; i++)
			{
				var startingCell = finalCol;
				// startingCell keeps the group's first column, so each use's total range can be
				// filled with that use's color.
				PopulateCellWithArea(data, detailSheet, lastRow, finalCol, totalInMeters[i], true, out finalCol);
				var totalRow = detailSheet.Range(lastRow, startingCell, lastRow, finalCol - 1);
				string buildingSpaceUseColor;
				if (i < data.BuildingSpaceUses.Count)
				{
					buildingSpaceUseColor = data.BuildingSpaceUses[i].Color;
				}
				else
				{
					buildingSpaceUseColor = data.ParkingSpaceUsesForBuildings[i - data.BuildingSpaceUses.Count].Color;
				}
				totalRow.Style.Fill.BackgroundColor = XLColor.FromHtml(buildingSpaceUseColor);
			}
			var totalAllBuildingSpaceRange = detailSheet.Range(lastRow, 1, lastRow, finalCol - 1);
			totalAllBuildingSpaceRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
		}

		// Sections du bâtiment avec, par niveau, les surfaces de chaque usage
		private static List<SectionLevels> GetNumberOfFloorsForBuilding(ExcelBuilding building, List<ExcelBuildingSpaceUse> buildingSpaceUses, List<ExcelParkingSpaceUse> parkingSpaceUsesForBuildings, List<ExcelBuildingSection> buildingSections, ExcelStatsToInclude currentStat)
		{
			// Walks the building parts breadth-first and returns, for each section, a map from
			// level to the accumulated area of each use for currentStat. Top-level parts start at
			// ParentLevel 0 and take their own IsUnderground; children inherit their parent's
			// flag.
			var newNumberOfFloorsForBuilding = new List<SectionLevels>();
			var level = new Queue<BuildingPartInQueue>();
			foreach (var part in building.Parts)
			{
				level.Enqueue(new BuildingPartInQueue(part, 0, part.IsUnderground));
			}

			while (level.Count > 0)
			{
				var currentLevel = level.Dequeue();
				// Parts are grouped by SectionId across the whole building tree. A part whose
				// section is missing from buildingSections gets a section of that id with no name.
				var dict = newNumberOfFloorsForBuilding.Where(n => n.Section.Id == currentLevel.Part.SectionId).FirstOrDefault();
				if (dict == null)
				{
					var buildingSection = buildingSections.Where(s => s.Id == currentLevel.Part.SectionId).FirstOrDefault();
					dict = new SectionLevels
					{
						Section = buildingSection ?? new ExcelBuildingSection { Id = currentLevel.Part.SectionId },
						Levels = new Dictionary<ExcelLevel, List<ExportedBuildingSpaceAreaForFloor>>()
					};
					newNumberOfFloorsForBuilding.Add(dict);
				}

				for (var level2 = 1; level2 <= currentLevel.Part.NumberOfFloors; level2++)
				{
					// Above ground, a part at ParentLevel p covers levels p + 1 to p + n;
					// underground it covers p − 1 to p − n. Example: a top-level part with 3
					// floors covers levels 1, 2 and 3.
					var currentLevelNumber = currentLevel.IsUnderground ? currentLevel.ParentLevel - level2 : currentLevel.ParentLevel + level2;
					var floor = currentLevel.Part.GetFloorAtLevel(level2);
					// ExcelLevel defines no equality, so dictionary keys compare by reference, and
					// existing levels are found by scanning the keys for the level number. The
					// first part to reach a level number supplies that level's name from
					// FloorNames.
					if (!dict.Levels.Keys.Where(k => k.LevelNumber == currentLevelNumber).Any())
					{
						var floorWrapper = new ExcelLevel { LevelNumber = currentLevelNumber, Name = currentLevel.Part.FloorNames[level2 - 1] };
						dict.Levels[floorWrapper] = new List<ExportedBuildingSpaceAreaForFloor>();
					}
					var key = dict.Levels.Keys.Where(k => k.LevelNumber == currentLevelNumber).First();
					var levelFloors = dict.Levels[key];

					foreach (var o in floor.BuildingSpaceUsesId)
					{
						var currentBuildingSpace = levelFloors.Where(b => o.BuildingSpaceId.Contains(b.Id)).FirstOrDefault();
						if (currentBuildingSpace == null)
						{
							// A zero entry is created from the building uses, or else from the
							// parking uses. An id in neither list leaves currentBuildingSpace
							// null, and this floor entry then adds nothing.
							var currentExcelBuildingSpaceUse = buildingSpaceUses.Where(u => u.Id == o.BuildingSpaceId).FirstOrDefault();
							if (currentExcelBuildingSpaceUse != null)
							{
								currentBuildingSpace = new ExportedBuildingSpaceAreaForFloor { Value = 0, Id = currentExcelBuildingSpaceUse.Id };
								levelFloors.Add(currentBuildingSpace);
							}
							else
							{
								var currentParkingSpaceUse = parkingSpaceUsesForBuildings.Where(p => p.Id == o.BuildingSpaceId).FirstOrDefault();
								if (currentParkingSpaceUse != null)
								{
									currentBuildingSpace = new ExportedBuildingSpaceAreaForFloor { Value = 0, Id = currentParkingSpaceUse.Id };
									levelFloors.Add(currentBuildingSpace);
								}
							}
						}

						if (currentBuildingSpace != null)
						{
							var buildingSpaceId = currentBuildingSpace.Id;
							foreach (var configuration in floor.BuildingSpaceUsesId.Where(c => c.BuildingSpaceId == buildingSpaceId))
							{
								// surface du niveau où l'on est
								float floorSurface = currentLevel.Part.Area * configuration.Percentage / 100f;
								// The part's Area times this entry's Percentage share, times the
								// stat percentage. Example: an area of 500 with a 40 share gives
								// 200, and a GFA efficiency of 85 adds 170.
								var statOfBuildingUseSpace = GetStatAppliedForCurrentBuildingSpaceUse(configuration.BuildingSpaceId, buildingSpaceUses, parkingSpaceUsesForBuildings, currentStat) / 100;
								currentBuildingSpace.Value += (float)(statOfBuildingUseSpace * floorSurface);
							}
						}
					}
				}

				foreach (var childPart in currentLevel.Part.Parts)
				{
					// A child part's floors continue from the top of its parent, so its
					// ParentLevel is the parent's ParentLevel plus the parent's floor count. For
					// an underground branch the count is subtracted so the levels keep going down.
					// Example: an underground part at 0 with 2 floors covers levels -1 and -2; its
					// child starts at -2, so its floors are -3, -4 and so on.
					var parentLevel = currentLevel.ParentLevel + currentLevel.Part.NumberOfFloors;
					if (currentLevel.IsUnderground)
					{
						parentLevel = currentLevel.ParentLevel - currentLevel.Part.NumberOfFloors;
					}
					level.Enqueue(new BuildingPartInQueue(childPart, parentLevel, currentLevel.IsUnderground));
				}
			}
			return newNumberOfFloorsForBuilding;
		}

		// BuildingSpaceUseId, Value
		private static Dictionary<string, float> GetBuildingSpaceConfigurationForBuilding(List<ExcelBuildingSpaceUse> buildingSpaceUses, List<ExcelParkingSpaceUse> parkingSpaceUsesForBuildings, ExcelBuilding building, ExcelStatsToInclude currentStat)
		{
			// Totals one stat's area per use over a whole building. Every use id is seeded with 0;
			// then each floor entry of every part, at any depth and above or below ground, adds
			// Area × Percentage / 100 × stat / 100. Ids in neither use list are ignored.
			var buildingSpaceConfigurationPerBuildingAreas = new Dictionary<string, float>();
			foreach (var space in buildingSpaceUses)
			{
				buildingSpaceConfigurationPerBuildingAreas[space.Id] = 0;
			}

			foreach (var parkingSpace in parkingSpaceUsesForBuildings)
			{
				buildingSpaceConfigurationPerBuildingAreas[parkingSpace.Id] = 0;
			}

			var floors = new Queue<ExcelBuildingPart>();
			foreach (var part in building.Parts)
			{
				floors.Enqueue(part);
			}

			while (floors.Count > 0)
			{
				var currentLevel = floors.Dequeue();
				for (int i = 1; i <= currentLevel.NumberOfFloors; i++)
				{
					var floor = currentLevel.GetFloorAtLevel(i);
					foreach (var o in floor.BuildingSpaceUsesId)
					{
						var floorSurface = currentLevel.Area * o.Percentage / 100;
						var statOfBuildingUseSpace = GetStatAppliedForCurrentBuildingSpaceUse(o.BuildingSpaceId, buildingSpaceUses, parkingSpaceUsesForBuildings, currentStat);
						if (buildingSpaceConfigurationPerBuildingAreas.ContainsKey(o.BuildingSpaceId))
						{
							buildingSpaceConfigurationPerBuildingAreas[o.BuildingSpaceId] += (float)(statOfBuildingUseSpace / 100 * floorSurface);
						}
					}
				}
				foreach (var childPart in currentLevel.Parts)
				{
					floors.Enqueue(childPart);
				}
			}
			return buildingSpaceConfigurationPerBuildingAreas;
		}

		private static double GetStatAppliedForCurrentBuildingSpaceUse(string o, List<ExcelBuildingSpaceUse> BuildingSpaceUses, List<ExcelParkingSpaceUse> ParkingSpaceUsesForBuildings, ExcelStatsToInclude stat)
		{
			// Returns the share of a use's area that counts toward stat: 100 for TFA when
			// included, the efficiency for GFA and the sell efficiency for NSA when included in
			// both TFA and GFA, and 0 otherwise. Building uses are checked before parking uses,
			// and an unknown id or stat gives -1.
			var currentBuildSpace = BuildingSpaceUses.Where(u => u.Id == o).FirstOrDefault();
			if (currentBuildSpace != null)
			{
				if (stat == ExcelStatsToInclude.TFA)
				{
					return ((currentBuildSpace.IncludeInTFA) ? 100 : 0);
				}
				if (stat == ExcelStatsToInclude.GFA)
				{
					return (currentBuildSpace.IncludeInTFA && currentBuildSpace.IncludeInGFA) ? currentBuildSpace.Efficiency : 0.0;
				}
				if (stat == ExcelStatsToInclude.NSA)
				{
					return (currentBuildSpace.IncludeInTFA && currentBuildSpace.IncludeInGFA) ? currentBuildSpace.SellEfficiency : 0.0;
				}
				return -1;
			}

			var currentParkingForBuilding = ParkingSpaceUsesForBuildings.Where(u => u.Id == o).FirstOrDefault();
			if (currentParkingForBuilding != null)
			{
				if (stat == ExcelStatsToInclude.TFA)
				{
					return ((currentParkingForBuilding.IncludeInTFA) ? 100 : 0);
				}
				if (stat == ExcelStatsToInclude.GFA)
				{
					return (currentParkingForBuilding.IncludeInTFA && currentParkingForBuilding.IncludeInGFA) ? currentParkingForBuilding.Efficiency : 0.0;
				}
				if (stat == ExcelStatsToInclude.NSA)
				{
					return (currentParkingForBuilding.IncludeInTFA && currentParkingForBuilding.IncludeInGFA) ? currentParkingForBuilding.SellEfficiency : 0.0;
				}
				return -1;
			}

			return -1;
		}

		/// <summary>
		/// Writes areaValue at firstCol in metres when ShowMetersUnits is set and in the next
		/// column in feet when ShowFeetUnits is set, as area or length according to isArea.
		/// newLastCol is set to the column after the last one written. Example: firstCol 4 with
		/// both shown writes D and E and returns 6; with neither shown nothing is written and 4 is
		/// returned.
		/// </summary>
		private static void PopulateCellWithArea(GenerateExcelRequest data, IXLWorksheet detailSheet, int firstRow, int firstCol, double areaValue, bool isArea, out int newLastCol)
		{
			newLastCol = firstCol;
			if (data.ShowMetersUnits)
			{
				if (isArea)
				{
					PopulateCellArea(data, detailSheet, firstRow, newLastCol, AreaUnit.SquareMeter, areaValue);
				}
				else
				{
					PopulateCellLength(data, detailSheet, firstRow, newLastCol, LengthUnit.Meter, areaValue);
				}
				newLastCol++;
			}

			if (data.ShowFeetUnits)
			{
				if (isArea)
				{
					PopulateCellArea(data, detailSheet, firstRow, newLastCol, AreaUnit.SquareFoot, areaValue);
				}
				else
				{
					PopulateCellLength(data, detailSheet, firstRow, newLastCol, LengthUnit.Foot, areaValue);
				}
				newLastCol++;
			}
		}

		/// <summary>
		/// Queue item for the breadth-first walk: the part, the level its floors count from, and
		/// whether they count downward.
		/// </summary>
		public class BuildingPartInQueue
		{
			public BuildingPartInQueue(ExcelBuildingPart part, int parentLevel, bool isUnderground)
			{
				Part = part;
				ParentLevel = parentLevel;
				IsUnderground = isUnderground;
			}

			public ExcelBuildingPart Part { get; set; }
			public int ParentLevel { get; set; }
			public bool IsUnderground { get; set; }
		}

		/// <summary>
		/// Result of GetNumberOfFloorsForBuilding for one section, with each level holding one
		/// accumulator per use found on it.
		/// </summary>
		public class SectionLevels
		{
			public ExcelBuildingSection Section { get; set; }
			public Dictionary<ExcelLevel, List<ExportedBuildingSpaceAreaForFloor>> Levels { get; set; }
		}

		/// <summary>
		/// Accumulator for one use on one level; Value grows as each matching floor entry is added.
		/// </summary>
		public class ExportedBuildingSpaceAreaForFloor
		{
			public string Id { get; set; }
			public float Value { get; set; }
		}

		/// <summary>
		/// Level key, looked up by LevelNumber because instances compare by reference.
		/// </summary>
		public class ExcelLevel
		{
			public int LevelNumber { get; set; }
			public string Name { get; set; }
		}
	}
}
