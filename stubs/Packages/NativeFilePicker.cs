// Stand-in for the NativeFilePicker plugin: there is no system share sheet, so "exporting" a file
// copies it into Application.persistentDataPath/exports and reports success to the callback.
using System.IO;
using UnityEngine;

public static class NativeFilePicker
{
    public delegate void FilesExportedCallback(bool success);

    public static void ExportFile(string filePath, FilesExportedCallback callback = null)
    {
        var folder = Path.Combine(Application.persistentDataPath, "exports");
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, Path.GetFileName(filePath));
        File.Copy(filePath, destination, true);
        Debug.Log($"[NativeFilePicker] exported {destination}");
        callback?.Invoke(true);
    }
}
