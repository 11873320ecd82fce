/*
 * Names the two stages of duplicate detection: quick hash, then content compare.
 */
using System.Security.Cryptography;

namespace Diskaroo.Services;

public enum DuplicateScanPhase { QuickHash, ComparingContents }
