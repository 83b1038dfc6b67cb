using System.ComponentModel;
using System.Windows.Forms;
using Zalrafen.Kernel.Script;

namespace Zalrafen.Designer.ScriptEditor {
    /// <summary>
    /// This interface shall be implemented by the object providing context information for
    /// script intellisense handling from a project perspective (e.g the current project etc.).
    /// </summary>
    public interface IScriptContext {
        /// <summary>
        /// Returns additional autocompletion items matching the specified string
        /// </summary>
        /// <param name="part">The string that shall be matched</param>
        /// <param name="mode">The matching mode, that shall be used (see AcCompareMode)</param>
        /// <param name="ignoreCase">Indicates, if casing shall be ignored for string comparison</param>
        /// <returns>An array of all matching intellisense entries</returns>
        SourceSymbol[] GetMatches(AcCompareMode mode, string part, bool ignoreCase);

        /// <summary>
        /// Opens the specified object for editing.  
        /// Objects and their URIs are your own responsibility, the core can supply some functionality if your scripts are all .vscript files (see Helper.CreateURI(...), Helper.IsScriptUri( ... ), Helper.GetItem( ... ))
        /// </summary>
        /// <param name="objURI">The URI of the object</param>
        void EDIT(string objURI);

        /// <summary>
        /// Called when a new IScriptSource is created in this IScriptContext. This can be used to initialize the new instance.
        /// </summary>
        /// <param name="source">The IScriptSource to initialize</param>
        void InitializeNewScriptSource(IScriptSource source);

        /// <summary>
        /// Called whenever a source or library SymbolTable changed. You can use this to collect file-system watchers
        /// </summary>
        /// <param name="symbolTable">Contains all symbols. If you want to watch the "main" file only watch SymbolTable.MainName, otherwise watch all SymbolTable.ScriptReferences that have IsLibrary == true.</param>
        void SymbolTableCheckFileWatcher(SymbolTable symbolTable);

        /// <summary>
        /// This method shall return an object providing access to the current scene's property tree (i.e. PropertyRoot instance).
        /// If there is no scene currently open IScriptContext must return null.
        /// </summary>
        /// <returns>current scene's property tree</returns>
        Zalrafen.Kernel.Scene.Properties.PropertyRoot GetRootProperty();
    }
}
