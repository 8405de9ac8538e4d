/*
 * Declares a few MSHTML document, selection and text-range members as late-bound IDispatch
 * interfaces. Each call goes by the DispId given, so those numbers must match the browser's own.
 */
using System.Runtime.InteropServices;

// Déclarations COM (par IDispatch) des seules interfaces MSHTML que VWebBrowser appelle.
namespace mshtml
{
    [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        [DispId(1017)]
        IHTMLSelectionObject selection { get; }
    }

    [ComImport, Guid("3050F25A-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLSelectionObject
    {
        /// <summary>
        /// Returns a bare IDispatch object, so the caller casts it to the range interface it needs.
        /// </summary>
        [DispId(1001)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object createRange();
    }

    [ComImport, Guid("3050F220-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLTxtRange
    {
        [DispId(1004)]
        string text { get; set; }
    }
}
