/*
 * Reads cell values from an Excel workbook into the property externals of a collection, matching
 * each external to a named range built from its path. ReadWorkbook opens the workbook from a URI
 * through one shared engine and retries on failure. The URI overload opens, imports and closes the
 * workbook, and the worksheet overload walks the collection and its sub-folders recursively.
 */
using System;

using System.IO;

using Syncfusion.XlsIO;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Profiling;
using System.Threading;

namespace Zalrafen.Kernel.CModel
{
	#region VSimpleExcelImporter
	/// <summary>
	/// provides Import to Excel-Engine
	/// </summary>
	public class VSimpleExcelImporter
	{
		private VExternalCollection externals;

		#region con/destructor
		public VSimpleExcelImporter(VExternalCollection externals)
		{
			this.externals = externals;
			// Paths must be built before any import, since every lookup goes through GetPath on
			// this root collection.
			this.externals.MakePaths();
		}
		#endregion

		public void ImportExcel(IWorkbook workbook)
		{
			if (workbook != null)
			{
				IWorksheet worksheet = workbook.Worksheets["ZALRAFEN"];
				// The sheet named "ZALRAFEN" is preferred, and the first sheet is used when there
				// is no such sheet.
				if (worksheet == null) worksheet = workbook.Worksheets[0];
				ImportExcel(worksheet);
			}
		}

		public void ImportExcel(UriManager uriManager, ZalrafenUri uri, ref long sizeOnDisc)
		{
			IWorkbook workbook = ReadWorkbook(uriManager, uri, ref sizeOnDisc);
			try
			{
				ImportExcel(workbook);
			}
			finally
			{
				// The workbook is closed even when the import throws.
				if (workbook != null) workbook.Close();
			}
		}

        static private ExcelEngine EXCELENGINE = new ExcelEngine();

		[VProfiler("ReadWorkbook")]
		public static IWorkbook ReadWorkbook(UriManager uriManager, ZalrafenUri uri, ref long sizeOnDisc)
		{
			// Each failure to open is retried after 100 ms. The failure at retries 21 is rethrown,
			// so there are at most 22 attempts with about 2.1 s of waiting.
			int retries = 0;
			while (true)
			{
				try
				{
					using (Stream stream = uriManager.GetReadStream(uri))
					{
						sizeOnDisc = stream.Length;

                        Syncfusion.XlsIO.IApplication application = ((Syncfusion.XlsIO.IParentApplication)EXCELENGINE.Excel).Application;

						IWorkbook workbook = application.Workbooks.Open(stream, Syncfusion.XlsIO.ExcelOpenType.DirectStream);
						return workbook;
					}
				}
				catch
				{
					if (retries > 20) throw;
					Thread.Sleep(100);
				}
				retries++;
			}
		}

		public void ImportExcel(IWorksheet worksheet)
		{
			ImportExcel2(worksheet, externals);

		}

		private void ImportExcel2(IWorksheet worksheet, VExternalCollection current)
		{
			if (worksheet != null)
			{

				foreach (VExternal ext in current)
				{
					string path = externals.GetPath(ext);
					if (path != null)
					{
						// A path such as "Motor/Speed" is looked up as the range "Motor_Speed".
						path = path.Replace("/", "_");

						IRange range = worksheet.Range[path];
						if (range != null)
						{
							try
							{
								object val = null;
								// A formula cell gives its cached result, as text when the
								// external is a string and as a number otherwise. Other cells give
								// their number, their text or their raw value, checked in that
								// order.
								if (range.HasFormula)
								{
									if (ext.DataType == typeof(string))
										val = range.FormulaStringValue;
									else
										val = range.FormulaNumberValue;
								}
								else if (range.HasNumber)
									val = range.Number;
								else if (range.HasString)
									val = range.Text;
								else
									val = range.Value2;

								// A value is converted only when its type differs from the
								// external's. A failed conversion or setter lands in the catch
								// below and is logged, and the import goes on with the next
								// external.
								if (val != null && val.GetType() != ext.DataType)
									val = VConvert.ChangeType(val, ext.DataType);

								if (val != null) ((VExternalProperty)ext).SetValue(val);

							}
							catch (Exception ex)
							{
								VLog.Warning("Excel Import", string.Format("Excel Import failed for cell: {0}", ext.Name), ex, VPopup.DesignOnly);
							}
						}
						else
						{
							VLog.Warning("Excel Import", string.Format("Excel Import failed for cell: {0}, Cell '_{0}' not found.", ext.Name), VPopup.DesignOnly);
						}
					}
				}

				if (current.HasSubExternals)
				{
					foreach (VExternalCollection col in current.SubFolders)
					{
						// Sub-folders are searched with the same worksheet, and their paths still
						// come from the root collection.
						ImportExcel2(worksheet, col);
					}
				}
			}
		}
	}
	#endregion
}
