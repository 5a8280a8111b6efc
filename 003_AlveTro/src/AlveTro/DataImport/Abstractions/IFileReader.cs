/*
 * Reads a file's header names, then reads only the chosen columns' data into a DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Abstractions
{
    public interface IFileReader
    {
        Task<List<string>> ReadHeadersAsync(string fileName);
        /// <summary>
        /// The progress argument may be left out, in which case null is passed.
        /// </summary>
        Task<DataTable> ReadDataAsync(string fileName, List<string> columnNames, IProgress<int>? progress = null);
    }
}
