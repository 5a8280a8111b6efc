// Stand-in for FileHelpers.Detection (SmartFormatDetector / RecordFormatInfo) and the part of
// FileHelpers.Dynamic it returns (DelimitedClassBuilder), not the real library: the FileHelpers
// 3.5.1 build served for .NET has neither namespace. Only the members AlveTro calls exist. It does
// real detection of delimited text files: it reads a sample of lines, tries the usual delimiters
// (respecting double-quoted fields), scores each by how consistently the lines split into the same
// number of fields, detects a header line for the field names, and returns the candidates best
// first. Files that split into fewer than two fields give no format.
using System.Text;
using FileHelpers.Dynamic;

namespace FileHelpers.Detection
{
    /// <summary>Finds the record formats a text file most likely has.</summary>
    public sealed class SmartFormatDetector
    {
        private const int SampleLines = 50;
        private static readonly char[] Candidates = { ',', '\t', ';', '|' };

        /// <summary>The detected formats, most likely first; empty when none fits.</summary>
        public RecordFormatInfo[] DetectFileFormat(string file)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(file, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                string? line;
                while (lines.Count < SampleLines && (line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                        lines.Add(line);
                }
            }
            if (lines.Count == 0)
                return Array.Empty<RecordFormatInfo>();

            var formats = new List<RecordFormatInfo>();
            foreach (var delimiter in Candidates)
            {
                var split = lines.Select(l => Split(l, delimiter)).ToList();
                bool hasHeader = split.Count > 1 && LooksLikeHeader(split[0], split.Skip(1));
                var data = hasHeader ? split.Skip(1).ToList() : split;
                if (data.Count == 0)
                    continue;

                // The field count most lines share; ties go to the larger count.
                var fieldCount = data.GroupBy(f => f.Count)
                    .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
                    .First().Key;
                if (fieldCount < 2)
                    continue;
                if (hasHeader && split[0].Count != fieldCount)
                {
                    // A first line with another field count is a data line that did not fit.
                    hasHeader = false;
                    data = split;
                }

                int matching = data.Count(f => f.Count == fieldCount);
                int confidence = (int)Math.Round(100.0 * matching / data.Count);

                var names = hasHeader ? FieldNames(split[0]) : Enumerable.Range(0, fieldCount).Select(i => "Field_" + i).ToList();
                var builder = new DelimitedClassBuilder(delimiter.ToString(), names);
                formats.Add(new RecordFormatInfo(confidence, builder));
            }

            return formats
                .OrderByDescending(f => f.Confidence)
                .ThenByDescending(f => f.ClassBuilderAsDelimited!.FieldCount)
                .ToArray();
        }

        /// <summary>Splits one line on the delimiter; a field in double quotes may hold the delimiter and "" stands for one quote.</summary>
        private static List<string> Split(string line, char delimiter)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                        else quoted = false;
                    }
                    else current.Append(ch);
                }
                else if (ch == '"' && current.ToString().Trim().Length == 0)
                {
                    current.Clear();
                    quoted = true;
                }
                else if (ch == delimiter)
                {
                    fields.Add(current.ToString().Trim());
                    current.Clear();
                }
                else current.Append(ch);
            }
            fields.Add(current.ToString().Trim());
            return fields;
        }

        /// <summary>
        /// A first line is a header when all its fields are non-empty, distinct and not numbers or
        /// dates, while at least one of those columns holds numbers or dates further down, or the
        /// first line's values appear nowhere else in their columns.
        /// </summary>
        private static bool LooksLikeHeader(List<string> first, IEnumerable<List<string>> rest)
        {
            if (first.Count < 2 || first.Any(f => f.Length == 0 || IsNumberOrDate(f)))
                return false;
            if (first.Distinct(StringComparer.OrdinalIgnoreCase).Count() != first.Count)
                return false;

            var others = rest.Where(r => r.Count == first.Count).ToList();
            if (others.Count == 0)
                return true;
            bool typedColumn = Enumerable.Range(0, first.Count)
                .Any(i => others.All(r => r[i].Length == 0 || IsNumberOrDate(r[i])) && others.Any(r => r[i].Length > 0));
            bool uniqueValues = Enumerable.Range(0, first.Count)
                .All(i => others.All(r => !string.Equals(r[i], first[i], StringComparison.OrdinalIgnoreCase)));
            return typedColumn || uniqueValues;
        }

        private static bool IsNumberOrDate(string value)
            => decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _)
               || DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

        /// <summary>Header texts made into field names: letters, digits and '_' only, not starting with a digit, unique.</summary>
        private static List<string> FieldNames(List<string> header)
        {
            var names = new List<string>();
            foreach (var text in header)
            {
                var name = new StringBuilder();
                foreach (var ch in text)
                    name.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
                var candidate = name.Length == 0 || char.IsDigit(name[0]) ? "_" + name : name.ToString();
                var unique = candidate;
                for (int n = 2; names.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
                    unique = candidate + "_" + n;
                names.Add(unique);
            }
            return names;
        }
    }

    /// <summary>One detected format and how sure the detector is of it.</summary>
    public sealed class RecordFormatInfo
    {
        internal RecordFormatInfo(int confidence, DelimitedClassBuilder classBuilder)
        {
            Confidence = confidence;
            ClassBuilderAsDelimited = classBuilder;
        }

        /// <summary>0 to 100: the share of sample lines that fit the format.</summary>
        public int Confidence { get; }

        /// <summary>The delimited layout; null for a format that is not delimited.</summary>
        public DelimitedClassBuilder? ClassBuilderAsDelimited { get; }
    }
}

namespace FileHelpers.Dynamic
{
    /// <summary>The layout of a delimited record: its delimiter and fields in order.</summary>
    public sealed class DelimitedClassBuilder
    {
        internal DelimitedClassBuilder(string delimiter, IReadOnlyList<string> fieldNames)
        {
            Delimiter = delimiter;
            Fields = fieldNames.Select((name, index) => new DelimitedFieldBuilder(name, typeof(string).FullName!, index)).ToArray();
        }

        public string Delimiter { get; }

        public int FieldCount => Fields.Length;

        public DelimitedFieldBuilder[] Fields { get; }
    }

    /// <summary>One field of a delimited layout. Detected fields are read as text.</summary>
    public sealed class DelimitedFieldBuilder
    {
        internal DelimitedFieldBuilder(string fieldName, string fieldType, int fieldIndex)
        {
            FieldName = fieldName;
            FieldType = fieldType;
            FieldIndex = fieldIndex;
        }

        public string FieldName { get; }

        public string FieldType { get; }

        public int FieldIndex { get; }
    }
}
