/*
 * Pairs an addon folder name with the path of its backup.
 */
namespace CalreTra.App.Models;

internal sealed record AddonPreservedFolder(string Folder, string BackupPath);
