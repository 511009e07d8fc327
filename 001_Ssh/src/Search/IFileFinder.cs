/*
 * Declares a file search that keeps the hidden type-reporting method and returns results matching
 * a LicenseFile predicate.
 */
using System;
using GalbeTor.Shared.Misc;
using GalbeTor.Shared.DriveHandling;
using RemoteFiles;
using LinkTypes;

namespace Search
{
    interface IFileFinder : Reflection.ITypeProvider
    {
        SearchResult FindMatching(Predicate<LicenseFile> predicate);
    }
}
