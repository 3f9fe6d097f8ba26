/*
 * Opens the Windows share dialog for a WPF window with a list of files attached. It takes the
 * window's HWND, gets the per-window DataTransferManager through the COM interop interface,
 * subscribes a one-shot DataRequested handler, then shows the dialog. The files are loaded only
 * when Windows raises DataRequested.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.ApplicationModel.DataTransfer;
using WinRT;

namespace LordeRa.LiveTelemetry;

/// <summary>Opens the Windows share sheet (the standard "Share" dialog) for a window.</summary>
public static class ShareSheet
{
    // IID of Windows.ApplicationModel.DataTransfer.DataTransferManager.
    private static readonly Guid DataTransferManagerIid = new("a5caee9b-8708-49d1-8d36-67d25a8da00c");

    // The public projection of IDataTransferManagerInterop.ShowShareUIForWindow takes a HWND as a
    // 64-bit handle, which does not match the interface's marshaling. Declare the native signature
    // directly so the HWND is passed as the pointer-sized value the native interface expects.
    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        /// <summary>
        /// Returns a raw ABI pointer to the manager for that window, for the interface named by
        /// riid.
        /// </summary>
        IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(IntPtr appWindow);
    }

    public static void ShareFiles(Window owner, string title, IReadOnlyList<string> filePaths)
    {
        // EnsureHandle creates the HWND if the window has not been shown yet.
        var hwnd = new WindowInteropHelper(owner).EnsureHandle();
        var native = DataTransferManager.As<IDataTransferManagerInterop>();
        var iid = DataTransferManagerIid;
        // Wraps the raw pointer in the projected type so the managed event can be used.
        var manager = MarshalInterface<DataTransferManager>.FromAbi(native.GetForWindow(hwnd, ref iid));

        // Declared as null first so the lambda can refer to itself to unsubscribe.
        Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
        handler = async (_, args) =>
        {
            // Removed on the first request so handlers from earlier calls on the same window do
            // not pile up and answer with old file lists.
            manager.DataRequested -= handler!;
            // The handler awaits file lookups, so the deferral holds the request open until
            // Complete.
            var deferral = args.Request.GetDeferral();
            try
            {
                var items = new List<Windows.Storage.IStorageItem>();
                foreach (var filePath in filePaths)
                {
                    items.Add(await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath));
                }
                args.Request.Data.Properties.Title = title;
                args.Request.Data.SetStorageItems(items);
            }
            catch (Exception ex)
            {
                // An exception leaving an async void handler would reach the dispatcher, so the
                // request is failed with a message instead.
                args.Request.FailWithDisplayText(ex.Message);
            }
            finally
            {
                // In finally so the request is released even when a file lookup throws.
                deferral.Complete();
            }
        };
        manager.DataRequested += handler;
        // The handler must be attached before this call, because showing the dialog is what raises
        // DataRequested.
        native.ShowShareUIForWindow(hwnd);
    }
}
