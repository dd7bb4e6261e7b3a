using System;
using System.Collections.Generic;
using App.Core.Models;

namespace App.Core.Services;

/// <summary>
/// The asset library as the library panel sees it: subjects hold topics, topics hold files.
/// </summary>
public interface IAssetLibraryService
{
    AssetManifest Load();
    AssetSubject AddSubject(string name);
    void RenameSubject(Guid subjectId, string newName);
    void DeleteSubject(Guid subjectId);
    AssetTopic AddTopic(Guid subjectId, string name);
    void RenameTopic(Guid subjectId, Guid topicId, string newName);
    void DeleteTopic(Guid subjectId, Guid topicId);
    IReadOnlyList<AssetItem> GetItems(Guid subjectId, Guid topicId);
    /// <summary>
    /// Returns null when no item is produced, and the reason is passed out through error.
    /// </summary>
    AssetItem? ImportFile(Guid subjectId, Guid topicId, string sourceFilePath, out string? error);
    /// <summary>
    /// Items in a topic are addressed by file name rather than by id, so a rename changes the key.
    /// </summary>
    void DeleteItem(Guid subjectId, Guid topicId, string fileName);
    /// <summary>
    /// The renamed item is returned because its file name, the key, has changed.
    /// </summary>
    AssetItem? RenameItem(Guid subjectId, Guid topicId, string fileName, string newName, out string? error);
    void ExportSubject(Guid subjectId, string destinationZipPath);
    AssetSubject ImportSubjectFromZip(string zipPath);
}
