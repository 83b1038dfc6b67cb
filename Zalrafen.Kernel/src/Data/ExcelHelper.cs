/*
 * Opens a spreadsheet from a URI through the UriManager stream and the shared Syncfusion engine,
 * retrying on failure. When the stream can seek, its length is passed back through sizeOnDisc so
 * callers can estimate memory use.
 */
using System;
using System.IO;
using Syncfusion.XlsIO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data {
    static class ExcelHelper {
        private static ExcelEngine EXCELENGINE = new ExcelEngine();


        public static IWorkbook ReadWorkbook(UriManager uriManager, Uri uri, ref long sizeOnDisc) {
            if (uri == null) {
                sizeOnDisc = 0;
                return null;
            }

            int i1 = 0; //Number of tries

            while (true) {
                try {
                    using (Stream s = uriManager.GetReadStream(uri)) {
                        try {
                            if (s.CanSeek)
                                sizeOnDisc = s.Length;
                        }
                        catch { }

                        return EXCELENGINE.Excel.Application.Workbooks.Open(s, ExcelOpenType.Automatic);


                    }
                }
                catch (FileNotFoundException e) {
                    throw e;
                }
                catch (DirectoryNotFoundException e) {
                    throw e;
                }
                catch (Exception) {

                    // i1 counts failures from zero, so failures at i1 0 through 20 sleep 100 ms
                    // and retry, and the 22nd failure in a row is rethrown; a missing file or
                    // directory is rethrown at once without retrying.
                    if (i1 > 20)
                        throw;

                    System.Threading.Thread.Sleep(100);
                }
                i1++;
            }
        }


    }
}
