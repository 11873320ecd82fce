/*
 * Immutable record pairing a file node with its layout rectangle, depth and top-level index.
 */
using System.Windows;
using Diskaroo.Models;

namespace Diskaroo.Services;

public record TreemapRect(FileNode Node, Rect Rect, int Depth, int TopLevelIndex);
