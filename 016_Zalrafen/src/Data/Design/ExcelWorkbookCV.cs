/*
 * Gives an ExcelWorkbook one designer verb that asks the document manager to open the workbook's
 * file in the explorer; the verb appears only while the assigned instance is an ExcelWorkbook.
 */
namespace Zalrafen.Data.Design {
    using System.ComponentModel.Design;
    using System.Diagnostics.CodeAnalysis;

    using Zalrafen.Designer;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;

    public class ExcelWorkbookCV : ICustomVerbs {
        ExcelWorkbook wb;

        #region ICustomVerbs Members

        public object Instance {
            get { return this.wb; }
            set { this.wb = value as ExcelWorkbook; }
        }


        public string[] GetVerbs() {

            if (wb == null) return new string[0];

            return new string[] { "Open Excel Workbook" };
        }

        public void InvokeVerb(int index) {
            // The setter stores null for any non-workbook, so invoking then does nothing, and an
            // index other than 0 is ignored as well.
            if (wb == null) return;

            switch (index) {
                case 0:
                    VDesigner.ZalrafenDesigner.DocumentManager.OpenInExplorer(wb.File);
                    break;
            }
        }

        #endregion

    }
}
