/*
 * Turns a map of property names to CLR types into a runtime class with a private field and a
 * public get/set property for each entry. GenerateType writes the class as C# source with CodeDom,
 * compiles it in memory with Roslyn and loads the result; Build emits the same shape directly as
 * IL through Reflection.Emit. The property map can come from SQL Server: the two Get...Async
 * methods run a zero-row schema query and map each column's SQL type name to a CLR type, and their
 * dictionary is meant to be passed to GenerateType or Build. GenerateType keeps its types in a
 * static dictionary keyed by type name, while Build keeps no state between calls.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.Data.SqlClient;

namespace AlveTro.Helper
{
    public static class DynamicModelBuilder
    {
        // Cache generated types by name to prevent "Duplicate type name" errors
        // when the same model is requested more than once.
        private static readonly Dictionary<string, Type> GeneratedTypes = new Dictionary<string, Type>();

        /// <summary>
        /// For example, typeName "Person" with {"Id": int, "Name": string} yields fields _id and
        /// _name behind properties Id and Name, compiled into an assembly named
        /// AlveTro.Person_Compiled, and the type AlveTro.Person is returned. A later call with
        /// "Person" returns that cached type at once, whatever properties or namespace it passes.
        /// </summary>
        public static Type GenerateType(
            string typeName,
            IDictionary<string, Type> properties,
            string nameSpace = "AlveTro",
            Type? baseType = null)
        {
            // Return cached type if already generated
            if (GeneratedTypes.TryGetValue(typeName, out var existing))
                return existing;

            // Create a namespace
            var codeNamespace = new CodeNamespace(nameSpace);
            // The System import lets the short attribute name Serializable, added below, resolve
            // when the source is compiled.
            codeNamespace.Imports.Add(new CodeNamespaceImport("System"));

            // Create the type definition
            var typeDeclaration = new CodeTypeDeclaration(typeName)
            {
                IsClass = true
            };
            typeDeclaration.CustomAttributes.Add(new CodeAttributeDeclaration("Serializable"));
            // With no base type the generated class derives from object.
            if (baseType != null)
                typeDeclaration.BaseTypes.Add(new CodeTypeReference(baseType));
            codeNamespace.Types.Add(typeDeclaration);

            // Create the compile unit and add the namespace
            var codeCompileUnit = new CodeCompileUnit();
            codeCompileUnit.Namespaces.Add(codeNamespace);

            // Add properties to the class
            foreach ((string prop, Type propType) in properties)
            {
                // Create a private field
                var field = new CodeMemberField(propType, "_" + prop.ToLower());
                // The getter and setter below reach this field by rebuilding the same "_" plus
                // lowercased name, so all three strings must stay in step.
                typeDeclaration.Members.Add(field);

                // Create a public property
                var property = new CodeMemberProperty
                {
                    Attributes = MemberAttributes.Public | MemberAttributes.Final,
                    Name = prop,
                    Type = new CodeTypeReference(propType)
                };

                // Add getter and setter
                property.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_" + prop.ToLower())));
                // CodePropertySetValueReferenceExpression renders as the setter's implicit value
                // parameter.
                property.SetStatements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_" + prop.ToLower()), new CodePropertySetValueReferenceExpression()));

                typeDeclaration.Members.Add(property);
            }

            // Create C# code
            CodeDomProvider codeProvider = CodeDomProvider.CreateProvider("CSharp");

            // CodeDom cannot compile on .NET, so Roslyn compiles the generated source in memory
            // against every loaded, file-backed assembly.
            var compilation = CSharpCompilation.Create(
                $"{nameSpace}.{typeName}_Compiled",
                [CSharpSyntaxTree.ParseText(CompiledCode(codeProvider, codeCompileUnit))],
                AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && !string.IsNullOrWhiteSpace(a.Location))
                    .Select(a => MetadataReference.CreateFromFile(a.Location)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            // Compile the code
            using var stream = new MemoryStream();
            // Emit does not throw on compile errors; it reports them through Success and
            // Diagnostics, and the stream then holds no usable assembly.
            EmitResult compilerResult = compilation.Emit(stream);

            if (!compilerResult.Success)
            {
                string errorMessage = string.Empty;
                // All diagnostics are joined, one per line, so any warnings appear in the message
                // next to the errors; nothing is cached on this path.
                foreach (Diagnostic err in compilerResult.Diagnostics) { errorMessage += $"{err}\n"; }
                throw new InvalidOperationException(errorMessage);
            }

            // Get the compiled type
            var generated = Assembly.Load(stream.ToArray()).GetType($"{nameSpace}.{typeName}")
                            ?? throw new InvalidOperationException($"Generated type '{nameSpace}.{typeName}' was not found in the compiled assembly.");
            // The name is only looked up by typeName, so the namespace is not part of the cache
            // key.
            GeneratedTypes.TryAdd(typeName, generated);
            return generated;
        }

        /// <summary>
        /// Renders the unit to C# text with C bracing style, which puts each opening brace on its
        /// own line. When fileName is non-empty the same text is also written to that file,
        /// replacing any earlier contents; the text is returned either way.
        /// </summary>
        public static string CompiledCode(CodeDomProvider codeProvider, CodeCompileUnit codeCompileUnit, string fileName = "")
        {
            string result;
            using (StringWriter writer = new StringWriter())
            {
                var options = new CodeGeneratorOptions { BracingStyle = "C" };
                codeProvider.GenerateCodeFromCompileUnit(codeCompileUnit, writer, options);
                result = writer.ToString();
                if (!string.IsNullOrEmpty(fileName))
                {
                    File.WriteAllText(fileName, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds "SELECT TOP 0 &lt;selectFields&gt; FROM &lt;tableName&gt;" from the arguments as
        /// given, so selectFields is a select list such as "Id, Name" or "*". SchemaOnly makes the
        /// reader return column metadata without rows.
        /// </summary>
        public static async Task<Dictionary<string, Type>> GetPocoTypeForFieldsAsync(string connectionString, string tableName, string selectFields)
        {
            Dictionary<string, Type> fields = [];
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    var cmd = connection.CreateCommand();
                    cmd.CommandText = "SELECT TOP 0 " + selectFields + " FROM " + tableName;

                    using (var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                    {
                        // Loop through the column schema:
                        DataTable schemaTable = reader.GetSchemaTable()!;
                        // Each schema row describes one result column, in select order, and the
                        // dictionary keeps that order for the generated properties.
                        foreach (DataRow row in schemaTable.Rows)
                        {
                            string fieldName = (string)row["ColumnName"];
                            Type fieldType = GetCSharpTypeFromSqlType((string)row["DataTypeName"]);
                            // Add throws ArgumentException when two result columns share a name,
                            // for example two Id columns from a join.
                            fields.Add(fieldName, fieldType);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, keeping its stack trace; the connection is
                // still disposed by the using block.
                throw;
            }
            return fields;
        }

        /// <summary>
        /// Same schema reading as the fields variant, but for a whole query that is rewritten to
        /// return no rows.
        /// </summary>
        public static async Task<Dictionary<string, Type>> GetPocoTypeForQueryAsync(string connectionString, string query)
        {
            Dictionary<string, Type> fields = [];
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    var cmd = connection.CreateCommand();
                    // The pattern inserts TOP 0 after a leading SELECT and optional DISTINCT,
                    // keeping the caller's DISTINCT text: "select distinct Name from T" becomes
                    // "SELECT distinct TOP 0 Name from T". A query not starting with SELECT, such
                    // as one opening with WITH, is left unchanged and relies on SchemaOnly alone.
                    cmd.CommandText = Regex.Replace(query, @"^\s*SELECT\s+(DISTINCT\s+)?", "SELECT $1TOP 0 ", RegexOptions.IgnoreCase);
                    using (var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                    {
                        // Loop through the column schema:
                        DataTable schemaTable = reader.GetSchemaTable()!;
                        foreach (DataRow row in schemaTable.Rows)
                        {
                            string fieldName = (string)row["ColumnName"];
                            Type fieldType = GetCSharpTypeFromSqlType((string)row["DataTypeName"]);
                            fields.Add(fieldName, fieldType);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return fields;
        }

        private static Type GetCSharpTypeFromSqlType(string sqlType)
        {
            // Lowercasing lets "NVarChar" and "nvarchar" match the same case. Column nullability
            // is not consulted, so a nullable int column still maps to Int32.
            switch (sqlType.ToLower())
            {
                case @"bigint":
                    return typeof(Int64);

                case @"binary":
                case @"image":
                case @"varbinary":
                    return typeof(Byte[]);

                case @"bit":
                    return typeof(Boolean);

                case @"nchar":
                case @"ntext":
                case @"xml":
                case @"char":
                case @"text":
                case @"nvarchar":
                case @"varchar":
                    return typeof(String);

                case @"datetime2":
                case @"date":
                case @"datetime":
                case @"smalldatetime":
                    return typeof(DateTime);

                case @"datetimeoffset":
                    return typeof(DateTimeOffset);

                case @"money":
                case @"decimal":
                case @"numeric":
                case @"smallmoney":
                    return typeof(Decimal);

                case @"float":
                    return typeof(Double);

                case @"int":
                    return typeof(Int32);

                case @"real":
                    return typeof(Single);

                case @"smallint":
                    return typeof(Int16);

                case @"time":
                    return typeof(TimeSpan);

                case @"uniqueidentifier":
                    return typeof(Guid);

                // Any unlisted name, such as tinyint or sql_variant, falls back to String.
                default:
                    return typeof(String);
            }
        }

        /// <summary>
        /// Each call defines a new run-only dynamic assembly named typeName plus "Assembly", so two
        /// calls with the same name give two distinct types. Unlike GenerateType, fields keep the
        /// property's case, and no namespace, base type or Serializable attribute is added.
        /// </summary>
        public static Type Build(string typeName, IDictionary<string, Type> properties)
        {
            // An empty name is rejected here too, with the same exception type as null.
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentNullException(nameof(typeName));
            ArgumentNullException.ThrowIfNull(properties);

            AssemblyName assemblyName = new AssemblyName(typeName + "Assembly");
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(typeName + "Module");
            TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, TypeAttributes.Public);

            foreach (var property in properties)
            {
                var propertyName = property.Key;
                var propertyType = property.Value;

                FieldBuilder fieldBuilder = typeBuilder.DefineField("_" + propertyName, propertyType, FieldAttributes.Private);
                // SpecialName marks these methods as property accessors, matching what the C#
                // compiler emits for get and set.
                MethodAttributes getSetAttr = MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName;
                PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(propertyName, PropertyAttributes.None, propertyType, null);

                // Getter
                MethodBuilder getPropMthdBldr = typeBuilder.DefineMethod("get_" + propertyName, getSetAttr, propertyType, Type.EmptyTypes);
                ILGenerator getIL = getPropMthdBldr.GetILGenerator();
                // Getter body: load this, read the backing field, return it.
                getIL.Emit(OpCodes.Ldarg_0);
                getIL.Emit(OpCodes.Ldfld, fieldBuilder);
                getIL.Emit(OpCodes.Ret);

                // Setter
                MethodBuilder setPropMthdBldr = typeBuilder.DefineMethod("set_" + propertyName, getSetAttr, null, new[] { propertyType });
                ILGenerator setIL = setPropMthdBldr.GetILGenerator();
                // Setter body: load this, load the incoming value (argument 1), store it into the
                // backing field.
                setIL.Emit(OpCodes.Ldarg_0);
                setIL.Emit(OpCodes.Ldarg_1);
                setIL.Emit(OpCodes.Stfld, fieldBuilder);
                setIL.Emit(OpCodes.Ret);

                // Without these links the get_ and set_ methods would exist but reflection would
                // see a property with no accessors.
                propertyBuilder.SetGetMethod(getPropMthdBldr);
                propertyBuilder.SetSetMethod(setPropMthdBldr);
            }

            // CreateTypeInfo completes the type; the builder accepts no more members afterwards,
            // and the returned TypeInfo is used as the Type.
            return typeBuilder.CreateTypeInfo();
        }

    }
}
