/*
 * Turns paths that start with a dot into absolute ones by replacing that dot with a given folder,
 * or with the folder of the running program's entry assembly, and returns every other path
 * unchanged. Only a leading dot makes a path relative, so "relative/to/blah.bin" has none and comes
 * back as given. With a base of "C:\prog", ".\blah.bin" becomes "C:\prog\blah.bin"; a dot that
 * starts a name, as in "..\blah.bin" or ".blah", is kept: "C:\prog\..\blah.bin".
 */
using System;

namespace Common.IO
{
    /// <summary>
    /// Utility class for expanding files relative to an entry assembly
    /// </summary>
    public static class PathExpander
    {

        /// <summary>
        /// Takes a path in the forms:
        /// C:\blah.bin
        /// or
        /// .\blah.bin
        /// or 
        /// /absolute/to/blah.bin
        /// or
        /// relative/to/blah.bin
        /// 
        /// and determines if the path is relative, if it is then the pAbsolutePathToInsertForDot value is substituted in for any .\ relative value
        /// 
        /// </summary>
        /// <param name="pPathToExpand">The path to expand</param>
        /// <param name="pAbsolutePathToInsertForDot">An absolute path to substitute in for any .\ relative value</param>
        /// <returns>An absolute path with any '.' values substituted for the pAbsolutePathToInsertForDot value</returns>
        public static string ExpandRelativePath(string pPathToExpand, string pAbsolutePathToInsertForDot)
        {
            // Both null and empty input raise ArgumentNullException.
            if (pPathToExpand == null || pPathToExpand.Length <= 0)
            {
                throw new ArgumentNullException("pPathToExpand", "Specified path to expand is null or empty");
            }

            if (pPathToExpand[0].Equals('.'))
            {
                if (pPathToExpand.Length > 1 && pPathToExpand[1] != '\\' && pPathToExpand[1] != '/')
                {
                    return System.IO.Path.Combine(pAbsolutePathToInsertForDot, pPathToExpand);
                }
                String lReturn = pAbsolutePathToInsertForDot;
                // Only the leading dot is removed and the separator after it is kept, so the base
                // folder should have no trailing separator; "C:\prog\" would give
                // "C:\prog\\blah.bin".
                lReturn += pPathToExpand.Substring(1, pPathToExpand.Length - 1);
                return lReturn;
            }
            else
            {
                return pPathToExpand;
            }
        }

        /// <summary>
        /// see ExpandRelativePath(string,string) this overload passes the absolute expanded path of the current entry assembly
        /// as the pathToInsertForPeriod value for this overload
        /// e.g. things like:
        /// c:\program files\mycompany\myprogram  (the path to the absolute assembly)
        /// C:\blah.bin
        /// or
        /// .\blah.bin
        /// or 
        /// /absolute/to/blah.bin
        /// or
        /// relative/to/blah.bin
        /// 
        /// this will ensure that .\myrelative.resources.myclass.resx which is a very common pattern (e.g. in Java)
        /// </summary>
        /// <param name="pPathToExpand"></param>
        /// <returns></returns>
        public static string ExpandRelativePathToEntryAssemblyPath(string pPathToExpand)
        {
            // FileInfo.DirectoryName drops the assembly's file name, so the base is the folder
            // that holds it, without a trailing separator.
            System.IO.FileInfo lEntryAssembly = new System.IO.FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
            return ExpandRelativePath(pPathToExpand, lEntryAssembly.DirectoryName);
        }
    }
}
