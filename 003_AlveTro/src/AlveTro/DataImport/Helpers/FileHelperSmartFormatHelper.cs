/*
 * Runs the FileHelpers SmartFormatDetector on a data file and copies the first detected format
 * into a FileHelpersSmartFormat. It returns null when the file is missing or no format is found,
 * and it rethrows detector exceptions.
 */
using AlveTro.DataImport.Models;
using FileHelpers.Detection;
using System;
using System.Collections.Generic;
using System.IO;

namespace AlveTro.DataImport.Helpers;

public static class FileHelperSmartFormatHelper
{
	public static FileHelpersSmartFormat GetFileHelpersSmartFormat(string dataFileName)
	{
		FileHelpersSmartFormat result = null;
		try
		{
			if (File.Exists(dataFileName))
			{
				SmartFormatDetector detector = new SmartFormatDetector();
				RecordFormatInfo[] formats = detector.DetectFileFormat(dataFileName);
				if (formats.Length > 0)
				{
					// Any later candidates are ignored.
					RecordFormatInfo format = formats[0];
					result = new FileHelpersSmartFormat
					{
						Confidence = format.Confidence
					};
					// Delimiter, FieldCount and the field list stay unset unless the format is
					// delimited, so a non-null result may carry only Confidence.
					if (format.ClassBuilderAsDelimited != null)
					{
						result.Delimiter = format.ClassBuilderAsDelimited.Delimiter;
						result.FieldCount = format.ClassBuilderAsDelimited.FieldCount;
						result.FileHelpersSmartFormatFields = new List<FileHelpersSmartFormatField>();
						foreach (var f in format.ClassBuilderAsDelimited.Fields)
						{
							result.FileHelpersSmartFormatFields.Add(new FileHelpersSmartFormatField
							{
								FieldName = f.FieldName,
								FieldType = f.FieldType,
								FieldIndex = f.FieldIndex
							});
						}
					}
				}
			}
		}
		catch (Exception)
        {
			throw;
        }
		return result;
	}
}
