/*
 * Turns the C# or VB source of XML-serializer proxy classes into a second set of classes meant for
 * COM callers, then writes that code out or compiles it. A CreateComWrapper overload reads the
 * proxy source and finds the class marked with XmlRootAttribute by plain text search. It parses
 * the source into CodeDom through NRefactory and hands the first namespace that has types to
 * TransformToWrapper. That step emits an XmlFactory, an XmlReader, an XmlWriter and one ...Wrapper
 * class per proxy class, whose members are the proxy's own CodeDom members retyped to interfaces.
 * The name lists, namespace names and factory GUID are instance fields set during a call, so calls
 * on one instance must not overlap. CompileCSharpCode stands apart and compiles C# files that are
 * already written into a library.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using ICSharpCode.NRefactory.Visitors;
using ICSharpCode.NRefactory;
using System.Xml.Schema;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace XmlSchemaWrapperGen
{
    /// <summary>
    /// Stateful generator: each CreateComWrapper overload resets or overwrites the fields it uses
    /// before using them, so one instance can be reused for one schema after another, but not for
    /// several at once.
    /// </summary>
    public class ImplementationGenerator
    {
        /// <summary>
        /// Namespace of the emitted implementation types, the proxy namespace plus ".ComXml"; set
        /// by TransformToWrapper.
        /// </summary>
        private string m_impNamespaceName;
        /// <summary>
        /// Namespace the emitted code imports for the I-prefixed interfaces it implements; this
        /// class only refers to those interfaces by name.
        /// </summary>
        private string m_interfaceNamespaceName;
        /// <summary>
        /// Name of the parsed proxy namespace, possibly empty; AddXmlObjectExtractMthd uses it to
        /// write fully qualified enum names.
        /// </summary>
        private string m_proxyNamespaceName;
        /// <summary>
        /// GUID put on the XmlFactory class's GuidAttribute, so the factory keeps the caller's
        /// identity across regenerations while the other emitted classes get a fresh GUID on each
        /// run.
        /// </summary>
        private Guid m_factoryImpGuid;
        
        /// <summary>
        /// Writes interoperable implementation to a specified file path 
        /// </summary>
        /// <param name="proxyFileCode">A sream to proxy code</param>
        /// <param name="language">The language that the code stream is written in</param>
        /// <param name="schema">The schema object that defined the data in the proxy file code</param>
        /// <param name="outputFilepath">Location of the file to write the output to</param>
        public void CreateComWrapper(TextReader proxyFileCode, SupportedLanguage language, Guid factoryGuid, string outputFilepath , string schema)
        {
			// Stored first because AddComAttributes reads it while TransformToWrapper builds the
			// factory.
			m_factoryImpGuid = factoryGuid;

            // Both name lists are cleared so that names from a previous schema cannot make this
            // schema's properties look like wrapped classes or enums.
            m_schemaObjectsLst.Clear();
            m_schemaEnumLst.Clear();

            if (proxyFileCode == null)
            {
                throw new ArgumentNullException("proxyFileCode");
            }

            /*-------Locate Root Elements-------------*/
            string proxyCode = proxyFileCode.ReadToEnd();
            // The whole text is buffered once into proxyCode because it is read twice: here by
            // plain string search, and again by the parser below.
            string rootElement = GetRootElementClassName(new StringReader(proxyCode));

            // GetRootElementClassName returns null when there is no XmlRootAttribute or no " class
            // " after it, and the reader and writer cannot be built without a root class, so the
            // call stops here.
            if (String.IsNullOrEmpty(rootElement))
            {
                throw new ArgumentException("Failed locate the class that describes the XML root element in the code file", "proxyFile");
            }
            /*-------------------------------------------*/


            /*------Parse proxy code-------------------*/
            TextReader streamReader = new StringReader(proxyCode);
            // Parse drops namespaces that have no types, so index 0 is the first namespace that
            // declares something. Types in any later namespace are ignored, and source with no
            // types at all makes this indexer throw.
            CodeNamespace rawCode = this.Parse(streamReader, language).Namespaces[0];
            /*-------------------------------------------*/

            CodeNamespace implCode = TransformToWrapper(rawCode, schema, rootElement);

            // WriteCode also lowers the access of the generated classes, which the overload that
            // returns a CodeNamespace does not do.
            this.WriteCode(implCode, language, outputFilepath);
        }

        /// <summary>
        /// Returns the CodeDom representation of the inter-operable wrapper module
        /// </summary>
        /// <param name="proxyFileCode">A sream to proxy code</param>
        /// <param name="language">The language that the code stream is written in</param>
		/// <param name="factoryGuid">factory guid value</param>
        /// <param name="schema">The schema object that defined the data in the proxy file code</param>
        public CodeNamespace CreateComWrapper(TextReader proxyFileCode, SupportedLanguage language, Guid factoryGuid, string schema)
        {
			// Same steps as the file-writing overload, except that the transformed namespace is
			// returned instead of written, and its class access keywords are left as built.
			m_factoryImpGuid = factoryGuid;
			
            m_schemaObjectsLst.Clear();
            m_schemaEnumLst.Clear();

            if (proxyFileCode == null)
            {
                throw new ArgumentNullException("proxyFileCode");
            }

            /*-------Locate Root Elements-------------*/
            string proxyCode = proxyFileCode.ReadToEnd();
            string rootElement = GetRootElementClassName(new StringReader(proxyCode));

            if (String.IsNullOrEmpty(rootElement))
            {
                throw new ArgumentException("Failed locate the class that describes the XML root element in the code file", "proxyFile");
            }
            /*-------------------------------------------*/


            /*------Parse proxy code-------------------*/
            TextReader streamReader = new StringReader(proxyCode);
            CodeNamespace rawCode = this.Parse(streamReader, language).Namespaces[0];
            /*-------------------------------------------*/

            return TransformToWrapper(rawCode, schema, rootElement);
        }

        /// <summary>
        /// Locates the class that describes the XML root element in the generated code file 
        /// </summary>
        /// <param name="xsdSchemaCodeReader"></param>
        private string GetRootElementClassName(TextReader xsdSchemaCodeReader)
        {
            string codeString = xsdSchemaCodeReader.ReadToEnd();

            // Locate the root element declaration in the code
            int xmlAttributeDeclarationIndex = codeString.IndexOf("XmlRootAttribute");
            // Only the first "XmlRootAttribute" in the text counts. The class taken is the first "
            // class " found anywhere after it, and when the attribute text is absent, null is
            // returned for the caller to reject.
            if (xmlAttributeDeclarationIndex < 0)
            {
                return null;
            }

            // Case is ignored, so VB's "Partial Public Class" is found too.
            int classKeyWordIndex = codeString.IndexOf(" class ", xmlAttributeDeclarationIndex, StringComparison.OrdinalIgnoreCase);
            if (classKeyWordIndex < 0)
            {
                return null;
            }

            // Letters are found with two IndexOfAny searches, one over this lowercase set and one
            // over its uppercase copy, both starting just past " class ". Only ASCII letters count
            // as the start of the name.
            string letters = "abcdefghijklmnopqrstuvwxyz";
            int classNameStartIndex = codeString.IndexOfAny(letters.ToCharArray(), classKeyWordIndex + " class ".Length);
            int upperCaseNameStartIndex = codeString.IndexOfAny(letters.ToUpper().ToCharArray(), classKeyWordIndex + " class ".Length);

            // Each search returns -1 when it finds nothing. If both succeed, the earlier index
            // wins; otherwise Max picks the one that succeeded, or stays -1 when neither did.
            // Example: in " class Order", the lowercase search hits 'r' at offset 1 past the
            // keyword and the uppercase search hits 'O' at offset 0, so Min picks 'O'. Index 0
            // cannot occur because both searches start after " class ".
            if (classNameStartIndex > 0 && upperCaseNameStartIndex > 0)
            {
                classNameStartIndex = Math.Min(classNameStartIndex, upperCaseNameStartIndex);
            }
            else
            {
                classNameStartIndex = Math.Max(classNameStartIndex, upperCaseNameStartIndex);
            }

            // The name ends at the first space, semicolon, colon or line break, which covers a
            // base-type list on the same line and an opening brace on the next line.
            char[] delimiters = { ' ', ';', ':', '\r', '\n' };
            int classNameEndIndex = codeString.IndexOfAny(delimiters, classNameStartIndex);

            // Name runs from the first letter after " class " to the next space, ';', ':' or line
            // break.
            // Example: "public partial class Order : object" gives "Order". If no delimiter
            // follows, IndexOfAny returns -1 and Substring throws.
            string rootClassName = codeString.Substring(classNameStartIndex, classNameEndIndex - classNameStartIndex);
            return rootClassName;
        }

        /// <summary>
        /// Writes code DOM to file
        /// </summary>
        private void WriteCode(CodeNamespace code, SupportedLanguage language, string filePath)
        {
            // Any language other than CSharp is treated as VB, so the provider is always one of
            // these two.
            string codeType = "";
            if (language == SupportedLanguage.CSharp)
            {
                codeType = "CSharp";
            }
            else
            {
                codeType = "VisualBasic";
            }

            //-------------------- Write Generated File ---------------//
            CodeDomProvider provider = CodeDomProvider.CreateProvider(codeType);
            // VerbatimOrder keeps members in the order they were added, so the factory, reader and
            // writer come out before the wrappers, and each class's fields and constructors keep
            // their built order. BlankLinesBetweenMembers and ElseOnClosing only affect layout.
            CodeGeneratorOptions options = new CodeGeneratorOptions();
            options.BlankLinesBetweenMembers = true;
            options.ElseOnClosing = false;
            options.VerbatimOrder = true;

            // Code is generated into memory first so that the access keywords can be rewritten
            // before anything reaches the file.
            StringBuilder textOut = new StringBuilder(2000);
            TextWriter outfile = new StringWriter(textOut);
            try
            {
                provider.GenerateCodeFromNamespace(code, outfile, options);
            }
            finally
            {
                outfile.Close();
            }
            switch (language)
            {
                case SupportedLanguage.VBNet:
                    // The text is rewritten after generation so that every class except XmlFactory
                    // becomes Friend, VB's internal. The plain string replace also changes the same
                    // words where they appear inside comments or string literals.
                    textOut.Replace("Public Class", "Friend Class");
                    textOut.Replace("Friend Class XmlFactory", "Public Class XmlFactory");
                    break;
                case SupportedLanguage.CSharp:
                    // C# counterpart of the VB rewrite above. The match is case sensitive and
                    // relies on the "public class" text the CSharp provider writes for the Public
                    // types built here.
                    textOut.Replace("public class", "internal class");
                    textOut.Replace("internal class XmlFactory", "public class XmlFactory");
                    break;
            }
            // File.WriteAllText creates filePath or overwrites it.
            File.WriteAllText(filePath, textOut.ToString());
            //--------------------------------------------//
        }

        /// <summary>
        /// Compiles code files to an assembly
        /// </summary>
        /// <param name="files">A list of code files to compile</param>
        /// <param name="outputFilePath">Location of the assemlby file to generate</param>
        /// <param name="generateXmlDocFile">Indication of whether to generate accompanying docuementation file</param>
        public void CompileCSharpCode(List<string> files, string outputFilePath, bool generateXmlDocFile )
        {
            //----------Compile and generate library-----------------------//
            CompilerParameters compileParams = new CompilerParameters(new string[] {"mscorlib.dll"});

            // mscorlib, System and System.Xml are the only referenced assemblies, so every other
            // type the generated code names, such as its interfaces, has to come from the listed
            // files.
            compileParams.ReferencedAssemblies.Add("System.dll");
            compileParams.ReferencedAssemblies.Add("System.Xml.dll"); 
            // The library is written to outputFilePath on disk rather than loaded into the current
            // process.
            compileParams.GenerateInMemory = false;
            compileParams.GenerateExecutable = false;
            compileParams.OutputAssembly = outputFilePath;
            compileParams.IncludeDebugInformation = false;
            compileParams.TreatWarningsAsErrors = false;

            if(generateXmlDocFile)
            {
                // The doc file sits beside the assembly and takes its base name: "out\Schema.dll"
                // gives "out\Schema.xml". For a bare "Schema.dll", GetDirectoryName returns an
                // empty string and Combine yields just "Schema.xml".
                string xmlDocFilePath = Path.Combine(Path.GetDirectoryName(outputFilePath), Path.GetFileNameWithoutExtension(outputFilePath) + ".xml");
                // The path is quoted so that a directory containing spaces reaches the compiler as
                // a single /doc argument.
                compileParams.CompilerOptions = "/doc:" + '"' + xmlDocFilePath + '"';
            }

            CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp");
            CompilerResults result = provider.CompileAssemblyFromFile(compileParams, files.ToArray());
            //-----------------------------------------------------------------------------------//

            //-------------Collect compilation errors------------//
            StringBuilder compileErrors = new StringBuilder(250);
            // Errors and warnings are gathered into compileErrors; when there are errors, no
            // library was built, and they are thrown to the caller.
            if (result != null && result.Errors.Count > 0)
            {
                for (int i = 0; i < result.Errors.Count; ++i)
                {
                    compileErrors.AppendLine(result.Errors[i].ToString());
                }
            }
            // Warnings alone do not throw, because HasErrors counts only entries that are not
            // warnings. A null result is treated as failure and carries an empty message.
            if (result == null || result.Errors.HasErrors)
            {
                throw new InvalidDataException(String.Format("Errors detected while compiling {0}: \r\n{1}", outputFilePath, compileErrors));
            }
            //----------------------------------------------//
        }

        /// <summary>
        /// Parses a code stream into its CodeDom representation
        /// </summary>
        /// <param name="language">Language of the code stream to parse</param>
        private CodeCompileUnit Parse(TextReader reader, SupportedLanguage language)
        {
            // NRefactory picks a C# or VB.NET parser from the language value and reads the code
            // from the supplied reader.
            IParser parser = ParserFactory.CreateParser(language, reader);
            parser.Parse();

            // Any parse error stops the run with NRefactory's collected error text, rather than
            // producing a partial CodeDom.
            if (parser.Errors.Count > 0)
            {
                string message = String.Format("{0} errors detected while parsing the code stream: \r\n{1}", parser.Errors.Count, parser.Errors.ErrorOutput);
                throw new InvalidDataException(message);
            }

            CodeDomVisitor visitor = new CodeDomVisitor();
            visitor.VisitCompilationUnit(parser.CompilationUnit, null);

            // Removing at i shifts the next namespace into slot i, so i steps back to look at it.
            for (int i = 0; i < visitor.codeCompileUnit.Namespaces.Count; ++i)
            {
                if (visitor.codeCompileUnit.Namespaces[i].Types.Count == 0)
                {
                    visitor.codeCompileUnit.Namespaces.RemoveAt(i);
                    --i;
                }
            }

            return visitor.codeCompileUnit;
        }
        
        /// <summary>
        /// This method transforms a raw proxcy code generated from an XML schema to an equvalent which can be exposed by
        /// a COM object in a language interoperable manner
        /// </summary>
        /// <param name="proxyNs">CodeDom represenation of raw memory proxy code</param>
        /// <param name="schema">textual representation of the root element of the XML schema the proxy code belongs to </param>
        /// <returns></returns>
        private CodeNamespace TransformToWrapper(CodeNamespace proxyNs, string schema, string rootClassName)
        {
            // Proxy types in the global namespace give "ComXml" and "ComXml.Interfaces".
            string namespacePrefix = proxyNs.Name.Length > 0 ? proxyNs.Name + "." : "";
            // Example: proxy namespace "Shop" gives the implementation namespace "Shop.ComXml" and
            // the interface namespace "Shop.ComXml.Interfaces".
            m_proxyNamespaceName = proxyNs.Name;
            m_impNamespaceName = namespacePrefix + "ComXml";
            m_interfaceNamespaceName = namespacePrefix + "ComXml.Interfaces";

            CodeNamespace implCode = new CodeNamespace(m_impNamespaceName);
            // Only the interface namespace is imported. Framework types in the emitted code are
            // written with full names or come from typeof.
            implCode.Imports.Add(new CodeNamespaceImport(m_interfaceNamespaceName));

            // The reader and writer are typed against the root interface, "I" plus the root class
            // name. For a root class "Order" that is IOrder, and the reader returns a new
            // OrderWrapper.
            CodeTypeDeclaration readerCode = this.CreateObjectReader("I" + rootClassName, schema, rootClassName);
			CodeTypeDeclaration writerCode = this.CreateObjectWriter("I" + rootClassName, rootClassName);
            // The factory takes its CreateReader and CreateWriter return types from the first base
            // type of the reader and the writer, so both must be built first.
            CodeTypeDeclaration factory = this.CreateFactory(readerCode, writerCode , "IXmlValidator");

            // The factory is added before the reader and writer, and with VerbatimOrder it is
            // written first.
            implCode.Types.Add(factory);
            implCode.Types.AddRange(new CodeTypeDeclaration[] { readerCode, writerCode });

            /*------Identify All Xml Schema Types &------
             * Create Proxy Copy Methods-------------*/
            foreach (CodeTypeDeclaration schemaType in proxyNs.Types)
            {
                // This first pass only records names, so the second pass can recognise properties
                // whose type is a class or enum declared later in the namespace.
                if (schemaType.IsClass)
                {
                    m_schemaObjectsLst.Add(schemaType.Name);
                }
                else if (schemaType.IsEnum)
                {
                    m_schemaEnumLst.Add(schemaType.Name);
                }
            }

            foreach (CodeTypeDeclaration schemaType in proxyNs.Types)
            {
                // Order matters here. AddXmlObjectExtractMthd reads each property's type as
                // parsed, and GenerateComWrapper then rewrites those same property and field
                // objects to interface and wrapper types in place. Swapped, the extractor would
                // see "IAddress" instead of "Address" and copy the property as a plain value.
                if (schemaType.IsClass)
                {
                    AddXmlObjectExtractMthd(schemaType, writerCode);
                    CodeTypeDeclaration wrapper = this.GenerateComWrapper(schemaType);
                    implCode.Types.Add(wrapper);

                    // Each wrapper adds one CreateX method to the factory, where X is the proxy
                    // class name.
                    AddFactoryCreationMthd(factory, wrapper);
                }
            }

            /*-------------------------------------------*/

            return implCode;
        }

        /// <summary>
        /// Adds one overload of the static GetProxyClass to the writer per proxy class, turning an
        /// "I"+Name object back into a new proxy instance so that XmlSerializer receives its own
        /// proxy types. The overloads differ only in parameter type, so a nested call picks the
        /// right one from the declared type of the property passed to it.
        /// </summary>
        private void AddXmlObjectExtractMthd(CodeTypeDeclaration proxyType, CodeTypeDeclaration mthdOwner)
        {
            CodeMemberMethod proxyDecopier = new CodeMemberMethod();

            proxyDecopier.Name = "GetProxyClass";
            proxyDecopier.ReturnType = new CodeTypeReference(proxyType.Name);
            proxyDecopier.Attributes = MemberAttributes.Static | MemberAttributes.Private;

            CodeParameterDeclarationExpression decopiedObjectParam = new CodeParameterDeclarationExpression("I" + proxyType.Name, "xmlObject");
            CodeArgumentReferenceExpression decopiedObjectRef = new CodeArgumentReferenceExpression(decopiedObjectParam.Name);
            proxyDecopier.Parameters.Add(decopiedObjectParam);

            // The result is a fresh proxy made with its parameterless constructor, and each
            // property is then assigned on it.
            CodeVariableDeclarationStatement rawObject = new CodeVariableDeclarationStatement(proxyType.Name, "rawObj", new CodeObjectCreateExpression(proxyType.Name));
            CodeVariableReferenceExpression rawObjectRef = new CodeVariableReferenceExpression(rawObject.Name);

            proxyDecopier.Statements.Add(rawObject);

            // The method is attached to the writer before its body is filled. Statements added
            // afterwards still end up in it, because the writer holds this same object.
            mthdOwner.Members.Add(proxyDecopier);

            foreach (CodeTypeMember mem in proxyType.Members)
            {
                // Only properties are copied; the proxy's fields, methods and other members are
                // skipped.
                if ((mem != null) && (mem is CodeMemberProperty))
                {
                    CodeMemberProperty prop = mem as CodeMemberProperty;
                    CodePropertyReferenceExpression left = new CodePropertyReferenceExpression(rawObjectRef, prop.Name);
                    CodePropertyReferenceExpression right = new CodePropertyReferenceExpression(decopiedObjectRef, prop.Name);

                    // Enums are copied by name through Enum.Parse. The interface-side enum and the
                    // proxy enum are different types that share member names, so the proxy enum is
                    // named from the global namespace down.
                    if(m_schemaEnumLst.Contains(prop.Type.BaseType))
                    {
                        // Example: enum "Color" in proxy namespace "Shop" is named
                        // global::Shop.Color, and with an empty proxy namespace it is
                        // global::Color. The emitted statement is rawObj.P =
                        // (Color)Enum.Parse(typeof(...), xmlObject.P.ToString()).
                        string proxyEnumName = m_proxyNamespaceName.Length > 0 ? m_proxyNamespaceName + "." + prop.Type.BaseType : prop.Type.BaseType;
                        CodeTypeOfExpression enumType = new CodeTypeOfExpression(new CodeTypeReference(proxyEnumName, CodeTypeReferenceOptions.GlobalReference));
                        CodeMethodInvokeExpression enumParse = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(Enum)), "Parse",
                            enumType, new CodeMethodInvokeExpression(right, "ToString"));
                        proxyDecopier.Statements.Add(new CodeAssignStatement(left, new CodeCastExpression(enumType.Type, enumParse)));
                    }
                    else if (!m_schemaObjectsLst.Contains(prop.Type.BaseType))
                    {                            
                        // Types that are not proxy classes, such as strings, numbers and their
                        // arrays, are assigned as they are, so such arrays are shared rather than
                        // copied.
                        proxyDecopier.Statements.Add(new CodeAssignStatement(left, right));
                    }
                    else if (prop.Type.ArrayRank == 0)
                    {
                        // A null single-object property is left null in the new proxy object.
                        CodeMethodInvokeExpression recursiveCopyExpr = new CodeMethodInvokeExpression(null, proxyDecopier.Name, right);
                        CodeBinaryOperatorExpression isSet = new CodeBinaryOperatorExpression(right, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));
                        proxyDecopier.Statements.Add(new CodeConditionStatement(isSet, new CodeAssignStatement(left, recursiveCopyExpr)));
                    }
                    else
                    {
                        // An array of proxy classes gets a null-checked loop that converts each
                        // element through GetProxyClass.
                        CodeStatement arrayCopyCode = this.CreateComplexArrayToRawArrayCopyCode(right, left, prop.Type.BaseType, proxyDecopier.Name);
                        proxyDecopier.Statements.Add(arrayCopyCode);
                    }
                }
            }

            // The return is added last, after all the property statements.
            proxyDecopier.Statements.Add(new CodeMethodReturnStatement(rawObjectRef));
        }
        
        /// <summary>
        /// Emits: if (source == null) target = null; else { target = new T[source.Length]; for (int
        /// i = 0; i &lt; source.Length; i = i + 1) target[i] = GetProxyClass(source[i]); }. Length
        /// is read again on each loop test. A three-element source gives new T[3] and three calls.
        /// </summary>
        private CodeStatement CreateComplexArrayToRawArrayCopyCode(CodeExpression sourceArray, CodeExpression targetArray, string arrayType, string rawTypeExtractionMthdName)
        {
            CodePrimitiveExpression nullRef = new CodePrimitiveExpression(null);
            CodeAssignStatement setToNull = new CodeAssignStatement(targetArray, nullRef);

            List<CodeStatement> arrayCopyOnLst = new List<CodeStatement>();

            CodePropertyReferenceExpression arrayLen = new CodePropertyReferenceExpression(sourceArray, "Length");
            CodeAssignStatement initCopyBuff = new CodeAssignStatement(targetArray, new CodeArrayCreateExpression(arrayType, arrayLen));
            arrayCopyOnLst.Add(initCopyBuff);

            CodeIterationStatement loop = this.CreateIterationStatement("i", arrayLen);
            CodeAssignStatement copyStatement = new CodeAssignStatement(
                new CodeArrayIndexerExpression(targetArray, new CodeVariableReferenceExpression("i")),
                new CodeMethodInvokeExpression(null, rawTypeExtractionMthdName, new CodeArrayIndexerExpression(sourceArray, new CodeVariableReferenceExpression("i"))));
            loop.Statements.Add(copyStatement);

            arrayCopyOnLst.Add(loop);

            CodeBinaryOperatorExpression checkIsNullCond = new CodeBinaryOperatorExpression(sourceArray, CodeBinaryOperatorType.ValueEquality, nullRef);

            CodeConditionStatement containmentCheck = new CodeConditionStatement(checkIsNullCond, new CodeStatement[] { setToNull }, arrayCopyOnLst.ToArray());
            return containmentCheck;
        }

        /// <summary>
        /// Builds XmlFactory, the only type here emitted with ComVisible(true) and the caller's
        /// fixed GUID. It has no fields, and each method just creates a reader, writer or wrapper.
        /// This works because those constructors are internal and the factory sits in the same
        /// generated assembly.
        /// </summary>
        private CodeTypeDeclaration CreateFactory(CodeTypeDeclaration reader, CodeTypeDeclaration writer, string validatorInterfaceName)
        {
            CodeTypeDeclaration factory = new CodeTypeDeclaration("XmlFactory");
            factory.IsClass = true;
            factory.Attributes = MemberAttributes.Public;
            factory.BaseTypes.Add("IXmlFactory");
            factory.Comments.Add(new CodeCommentStatement("<summary>Factory class for constructing XML reading and writing objects according to a specific schema.</summary>", true));

            this.AddComAttributes(factory);

            CodeMemberMethod createMethod = new CodeMemberMethod();
            createMethod.Name = "CreateWriter";
            // The writer's first base type is IXmlWriter, so CreateWriter is declared to return
            // the interface rather than the class.
            createMethod.ReturnType = new CodeTypeReference(writer.BaseTypes[0].BaseType);
            createMethod.Attributes = MemberAttributes.Public;
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates XML objects writer according to a specific schema.</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created writer.</returns>", true));

            CodeObjectCreateExpression newObject = new CodeObjectCreateExpression("XmlWriter");
            createMethod.Statements.Add(new CodeMethodReturnStatement(newObject));
            factory.Members.Add(createMethod);

            createMethod = new CodeMemberMethod();
            createMethod.Name = "CreateReader";
            createMethod.ReturnType = new CodeTypeReference(reader.BaseTypes[0].BaseType);
            createMethod.Attributes = MemberAttributes.Public;
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates XML objects reader according to a specific schema.</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created reader.</returns>", true));

            // The parameterless CreateReader passes null as the validator. Because a handler is
            // attached to the settings, the framework raises no validation exception, and
            // OnSchemaValidateXmlError returns at once, so validation problems go unreported.
            newObject = new CodeObjectCreateExpression("XmlReader", new CodePrimitiveExpression(null));
            createMethod.Statements.Add(new CodeMethodReturnStatement(newObject));
            factory.Members.Add(createMethod);

            createMethod = new CodeMemberMethod();
            createMethod.Name = "CreateReader";
            createMethod.ReturnType = new CodeTypeReference(reader.BaseTypes[0].BaseType);
            createMethod.Parameters.Add(new CodeParameterDeclarationExpression(validatorInterfaceName, "validationHandler"));
            createMethod.Attributes = MemberAttributes.Public;
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates XML objects writer according to a specific schema with validation handler.</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<param name=\"validationHandler\">Validation events handler</param>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created reader.</returns>", true));

            // The overload that takes a handler passes it to the same constructor, so both readers
            // go through one construction path.
            newObject = new CodeObjectCreateExpression("XmlReader", new CodeArgumentReferenceExpression("validationHandler"));
            createMethod.Statements.Add(new CodeMethodReturnStatement(newObject));
            factory.Members.Add(createMethod);

            return factory;
        }

        /// <summary>
        /// Cuts the name at its last "Wrapper": "OrderWrapper" gives "Order" and the method
        /// "CreateOrder", which returns the wrapper's first base type, IOrder. GenerateComWrapper
        /// always appends "Wrapper" to the names it builds, so LastIndexOf always finds it for
        /// wrappers made there.
        /// </summary>
        private void AddFactoryCreationMthd(CodeTypeDeclaration factory, CodeTypeDeclaration typeToCreate)
        {
            string origProxyClass = typeToCreate.Name.Substring(0, typeToCreate.Name.LastIndexOf("Wrapper"));

            CodeMemberMethod createMethod = new CodeMemberMethod();
            createMethod.Name = "Create" + origProxyClass;
            createMethod.ReturnType = new CodeTypeReference(typeToCreate.BaseTypes[0].BaseType);
            createMethod.Attributes = MemberAttributes.Public;
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates and returns " + typeToCreate.Name + "</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created " + typeToCreate.Name + ".</returns>", true));

            CodeObjectCreateExpression newObject = new CodeObjectCreateExpression(typeToCreate.Name);
            createMethod.Statements.Add(new CodeMethodReturnStatement(newObject));
            factory.Members.Add(createMethod);
        }

        /// <summary>
        /// Builds the XmlReader class. Its constructor prepares a schema-validating
        /// XmlReaderSettings from the embedded schema text and a serializer for the root class.
        /// ReadFromFile and ReadFromStream deserialize a root proxy and return it inside a new root
        /// wrapper.
        /// </summary>
        private CodeTypeDeclaration CreateObjectReader(string readingTypeName, string schema, string schemaRootClassName)
        {
            CodeTypeDeclaration xmlReader = new CodeTypeDeclaration("XmlReader");
            xmlReader.IsClass = true;
            xmlReader.Attributes = MemberAttributes.Public;
            xmlReader.BaseTypes.Add("IXmlReader");
            this.AddComAttributes(xmlReader);

            // Each reader has its own settings, so it validates through its own validation event
            // subscription. The serializer is static but is reassigned in every reader constructor.
            CodeMemberField xmlReaderSettings = new CodeMemberField(typeof(XmlReaderSettings), "m_xmlReaderSettings");
            xmlReaderSettings.Attributes = MemberAttributes.Private;
            xmlReader.Members.Add(xmlReaderSettings);

            CodeMemberField serializer = new CodeMemberField(typeof(XmlSerializer), "m_serializer");
            serializer.Attributes = MemberAttributes.Static | MemberAttributes.Private;
            xmlReader.Members.Add(serializer);

			CodeMemberField xmlSchema = new CodeMemberField(typeof(string), "m_schemaStr");
            xmlSchema.Attributes = MemberAttributes.Static | MemberAttributes.Private;
            // The schema text is embedded as a string literal in the generated class, so the
            // generated reader needs no schema file at run time.
            xmlSchema.InitExpression = new CodePrimitiveExpression(schema);
            xmlReader.Members.Add(xmlSchema);
			
			/*----------Create new default dummy validation senario for backward compatibility--------*/		
            CodeMemberField validator = new CodeMemberField("IXmlValidator", "m_validator");
            validator.Attributes = MemberAttributes.Private;            
            xmlReader.Members.Add(validator);
            /*----------------------------------------------*/
			

            //-----------------Create new default dummy validation senario for backward compatibility----------//
			CodeConstructor validatorConstructor = new CodeConstructor();
            // The constructor is internal, so outside the generated assembly, readers come only
            // from XmlFactory. It is the class's only constructor, so every reader runs this
            // setup.
            validatorConstructor.Attributes = MemberAttributes.Assembly;

            CodeParameterDeclarationExpression valParam = new CodeParameterDeclarationExpression("IXmlValidator", "validatorHandler");
            validatorConstructor.Parameters.Add(valParam);

            CodeThisReferenceExpression thisRef = new CodeThisReferenceExpression();
            CodeFieldReferenceExpression validatorRef = new CodeFieldReferenceExpression(thisRef, validator.Name);
            CodeFieldReferenceExpression settingsRef = new CodeFieldReferenceExpression(null, xmlReaderSettings.Name);
            // The validator is stored before XmlSchema.Read runs, because problems in reading the
            // schema already go to OnSchemaValidateXmlError, which checks this field.
            validatorConstructor.Statements.Add(new CodeAssignStatement(validatorRef, new CodeArgumentReferenceExpression(valParam.Name)));
            //------------------------------------------------//

			//----------------Add default values to the reader settings-------------//
            CodePrimitiveExpression nullRef = new CodePrimitiveExpression(null);

            Type serializerFactType = typeof(XmlSerializerFactory);
            CodeVariableDeclarationStatement serFactory = new CodeVariableDeclarationStatement(serializerFactType, "fact", new CodeObjectCreateExpression(serializerFactType));
            validatorConstructor.Statements.Add(serFactory);

            CodeFieldReferenceExpression serialPropRef = new CodeFieldReferenceExpression(null, serializer.Name);
            CodeVariableReferenceExpression fact = new CodeVariableReferenceExpression(serFactory.Name);

            // The serializer is created for the root proxy class, for example typeof(Order), not
            // for its wrapper.
            CodeMethodInvokeExpression getSerializer = new CodeMethodInvokeExpression(fact, "CreateSerializer", new CodeTypeOfExpression(schemaRootClassName));
            validatorConstructor.Statements.Add(new CodeAssignStatement(serialPropRef, getSerializer));

            // One delegate expression serves both XmlSchema.Read and the settings'
            // ValidationEventHandler, so schema problems and document problems reach the same
            // method.
            CodeDelegateCreateExpression eventHandlerCreate = new CodeDelegateCreateExpression(new CodeTypeReference(typeof(ValidationEventHandler)), thisRef, "OnSchemaValidateXmlError");
            CodeVariableReferenceExpression xmlSchemaTypeRef = new CodeVariableReferenceExpression("System.Xml.Schema.XmlSchema");
            CodeMethodInvokeExpression schemaReader = new CodeMethodInvokeExpression(xmlSchemaTypeRef, "Read",
                new CodeObjectCreateExpression(typeof(StringReader), new CodeFieldReferenceExpression(null, xmlSchema.Name)), eventHandlerCreate);

            CodeVariableDeclarationStatement schemaVar = new CodeVariableDeclarationStatement(typeof(XmlSchema), "schema", schemaReader);
            validatorConstructor.Statements.Add(schemaVar);

            CodeAssignStatement createSettings = new CodeAssignStatement(settingsRef, new CodeObjectCreateExpression(typeof(XmlReaderSettings)));
            validatorConstructor.Statements.Add(createSettings);

            // ValidationType.Schema makes readers created with these settings validate against the
            // schemas added below.
            CodeAssignStatement setSettings = new CodeAssignStatement(new CodePropertyReferenceExpression(settingsRef, "ValidationType"),
                new CodeVariableReferenceExpression("System.Xml.ValidationType.Schema"));
            validatorConstructor.Statements.Add(setSettings);

            CodeAttachEventStatement setHandler = new CodeAttachEventStatement(settingsRef, "ValidationEventHandler", eventHandlerCreate);
            validatorConstructor.Statements.Add(setHandler);

            // The schema is added after the handler is attached. The settings object is only used
            // later, by ReadFromFile and ReadFromStream.
            CodeMethodInvokeExpression registerSchema = new CodeMethodInvokeExpression(new CodePropertyReferenceExpression(settingsRef, "Schemas"),
                "Add", new CodeVariableReferenceExpression(schemaVar.Name));

            validatorConstructor.Statements.Add(registerSchema);
            xmlReader.Members.Add(validatorConstructor);
            //-------------------------------------------//

            //------------Create Validation Error Sinker--------//
            CodeMemberMethod errorSink = new CodeMemberMethod();
            // When a validator is present, the framework severity is mapped to ValidationSeverity:
            // Error unless the event is a warning, then Warning. That value goes with the event
            // message to the validator's OnXmlSchemaValidationError.
            errorSink.Name = "OnSchemaValidateXmlError";
            errorSink.Attributes = MemberAttributes.Private;
            errorSink.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object), "sender"));
            errorSink.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ValidationEventArgs), "e"));

            CodeBinaryOperatorExpression cond = new CodeBinaryOperatorExpression(validatorRef, CodeBinaryOperatorType.ValueEquality, nullRef);
            errorSink.Statements.Add(new CodeConditionStatement(cond, new CodeMethodReturnStatement()));

            CodeVariableDeclarationStatement sevVar = new CodeVariableDeclarationStatement("ValidationSeverity", "sev", new CodeVariableReferenceExpression("ValidationSeverity.Error"));
            errorSink.Statements.Add(sevVar);
            CodeVariableReferenceExpression sevRef = new CodeVariableReferenceExpression(sevVar.Name);
            CodePropertyReferenceExpression sevPropRef = new CodePropertyReferenceExpression(new CodeArgumentReferenceExpression(errorSink.Parameters[1].Name), "Severity");
            CodeAssignStatement setWarning = new CodeAssignStatement(sevRef, new CodeVariableReferenceExpression("ValidationSeverity.Warning"));
            cond = new CodeBinaryOperatorExpression(sevPropRef, CodeBinaryOperatorType.ValueEquality, new CodeVariableReferenceExpression("System.Xml.Schema.XmlSeverityType.Warning"));
            errorSink.Statements.Add(new CodeConditionStatement(cond, setWarning));
            CodePropertyReferenceExpression msgRef = new CodePropertyReferenceExpression(new CodeArgumentReferenceExpression(errorSink.Parameters[1].Name), "Message");
            errorSink.Statements.Add(new CodeMethodInvokeExpression(validatorRef, "OnXmlSchemaValidationError", msgRef, sevRef));
            xmlReader.Members.Add(errorSink);
            //-------------------------------------------//

            //-----------------Create objects from XML file----//
            CodeMemberMethod readMethod = new CodeMemberMethod();
            readMethod.Name = "ReadFromFile";
            readMethod.Attributes = MemberAttributes.Public;
            readMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "xmlFilePath"));
            readMethod.ReturnType = new CodeTypeReference(readingTypeName);
            // System.Xml.XmlReader is spelled out in full so that the Create call binds to the
            // framework type and not to the generated class named XmlReader.
            CodeVariableReferenceExpression xmlReaderTypeRef = new CodeVariableReferenceExpression("System.Xml.XmlReader");

            CodeMethodInvokeExpression xmlReaderCall = new CodeMethodInvokeExpression(xmlReaderTypeRef, "Create",
                new CodeArgumentReferenceExpression(readMethod.Parameters[0].Name), settingsRef);

            CodeVariableDeclarationStatement xmlReaderVar = new CodeVariableDeclarationStatement(typeof(XmlReader), "reader", xmlReaderCall);
            readMethod.Statements.Add(xmlReaderVar);
            CodeVariableReferenceExpression xmlReaderVarRef = new CodeVariableReferenceExpression(xmlReaderVar.Name);

            // value starts as null so that it stays null when the reader finds nothing to read.
            CodeVariableDeclarationStatement objectReaderVar = new CodeVariableDeclarationStatement(schemaRootClassName, "value", nullRef);
            readMethod.Statements.Add(objectReaderVar);
            CodeVariableReferenceExpression objectReaderVarRef = new CodeVariableReferenceExpression(objectReaderVar.Name);

            // Deserialize runs only when Read returns true. Empty input leaves value null, and the
            // method then returns null instead of a wrapper.
            CodeMethodInvokeExpression readerMoved = new CodeMethodInvokeExpression(xmlReaderVarRef, "Read");

            CodeMethodInvokeExpression deserialObj = new CodeMethodInvokeExpression(serialPropRef, "Deserialize", xmlReaderVarRef);

            CodeAssignStatement setValue = new CodeAssignStatement(objectReaderVarRef, new CodeCastExpression(schemaRootClassName, deserialObj));
            // Close is in a finally block, so an exception from Deserialize closes the reader too.
            CodeTryCatchFinallyStatement readAndClose = new CodeTryCatchFinallyStatement(new CodeStatement[] { new CodeConditionStatement(readerMoved, setValue) },
                new CodeCatchClause[0], new CodeStatement[] { new CodeExpressionStatement(new CodeMethodInvokeExpression(xmlReaderVarRef, "Close")) });
            readMethod.Statements.Add(readAndClose);

            readMethod.Statements.Add(new CodeConditionStatement(new CodeBinaryOperatorExpression(objectReaderVarRef, CodeBinaryOperatorType.ValueEquality, nullRef),
                new CodeMethodReturnStatement(nullRef)));

            // The proxy result is wrapped through the wrapper constructor that takes the proxy
            // class, for example new OrderWrapper(value).
            readMethod.Statements.Add(new CodeMethodReturnStatement(new CodeObjectCreateExpression(schemaRootClassName + "Wrapper", objectReaderVarRef)));
            xmlReader.Members.Add(readMethod);
            //-------------------------------------------//

            //-----------------Create objects from XML Stream----//
            readMethod = new CodeMemberMethod();
            readMethod.Name = "ReadFromStream";
            readMethod.Attributes = MemberAttributes.Public;
            // The string parameter holds the XML content itself, which is read through a
            // StringReader; it is not a path.
            readMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "xmlStream"));
            readMethod.ReturnType = new CodeTypeReference(readingTypeName);

            xmlReaderCall = new CodeMethodInvokeExpression(xmlReaderTypeRef, "Create",
                new CodeObjectCreateExpression(typeof(StringReader), new CodeArgumentReferenceExpression(readMethod.Parameters[0].Name)), settingsRef);

            xmlReaderVar = new CodeVariableDeclarationStatement(typeof(XmlReader), "reader", xmlReaderCall);
            readMethod.Statements.Add(xmlReaderVar);

            // The declaration of value and the try/finally block are the same CodeDom objects used
            // in ReadFromFile. This works because the local here is also named "reader", and those
            // statements refer to it by name.
            readMethod.Statements.Add(objectReaderVar);

            readMethod.Statements.Add(readAndClose);

            readMethod.Statements.Add(new CodeConditionStatement(new CodeBinaryOperatorExpression(objectReaderVarRef, CodeBinaryOperatorType.ValueEquality, nullRef),
                new CodeMethodReturnStatement(nullRef)));

            readMethod.Statements.Add(new CodeMethodReturnStatement(new CodeObjectCreateExpression(schemaRootClassName + "Wrapper", objectReaderVarRef)));
            xmlReader.Members.Add(readMethod);
            //-------------------------------------------//
			
			//----------Add validator properties----------//
			CodeMemberProperty validatorProp = new CodeMemberProperty();
            validatorProp.Name = "HasValidtionHandler";
            validatorProp.Type = new CodeTypeReference(typeof(bool));
            validatorProp.Attributes = MemberAttributes.Public;
            // True when a validator was given at construction, written as null != m_validator.
            validatorProp.GetStatements.Add(new CodeMethodReturnStatement(new CodeBinaryOperatorExpression(nullRef, CodeBinaryOperatorType.IdentityInequality, validatorRef)));
            xmlReader.Members.Add(validatorProp);
            
            validatorProp = new CodeMemberProperty();
            validatorProp.Name = "Schema";
            validatorProp.Type = new CodeTypeReference(typeof(string));
            validatorProp.Attributes = MemberAttributes.Public;
            // Returns the embedded schema text, which is the same for every reader.
            validatorProp.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(null, xmlSchema.Name)));
            xmlReader.Members.Add(validatorProp);
			//-------------------------------------------//
			
			
            return xmlReader;
        }

        /// <summary>
        /// Builds the XmlWriter class. It holds a static serializer for the root proxy class and
        /// turns the caller's root interface object back into proxies through the GetProxyClass
        /// overloads, which AddXmlObjectExtractMthd adds to this same declaration afterwards.
        /// </summary>
        private CodeTypeDeclaration CreateObjectWriter(string writingTypeName, string schemaRootClassName)
        {
            CodeTypeDeclaration xmlWriter = new CodeTypeDeclaration("XmlWriter");
            xmlWriter.IsInterface = false;
            xmlWriter.Attributes = MemberAttributes.Public;
            xmlWriter.BaseTypes.Add("IXmlWriter");
            this.AddComAttributes(xmlWriter);

            CodeMemberField serializer = new CodeMemberField(typeof(XmlSerializer), "m_serializer");
            serializer.Attributes = MemberAttributes.Static | MemberAttributes.Private;
            xmlWriter.Members.Add(serializer);

            CodeConstructor ctor = new CodeConstructor();
            // Internal constructor; it recreates the shared static serializer each time a writer
            // is made.
            ctor.Attributes = MemberAttributes.Assembly;

            Type serializerFactType = typeof(XmlSerializerFactory);
            CodeVariableDeclarationStatement serFactory = new CodeVariableDeclarationStatement(serializerFactType, "fact", new CodeObjectCreateExpression(serializerFactType));
            ctor.Statements.Add(serFactory);
            CodeFieldReferenceExpression serialPropRef = new CodeFieldReferenceExpression(null, serializer.Name);

            CodeVariableReferenceExpression fact = new CodeVariableReferenceExpression(serFactory.Name);

            CodeMethodInvokeExpression getSerializer = new CodeMethodInvokeExpression(fact, "CreateSerializer", new CodeTypeOfExpression(schemaRootClassName));
            ctor.Statements.Add(new CodeAssignStatement(serialPropRef, getSerializer));
            xmlWriter.Members.Add(ctor);

            //--------------------------------------//
            CodeMemberMethod saver = new CodeMemberMethod();
            saver.Name = "WriteToFile";
            saver.Attributes = MemberAttributes.Public;
            saver.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "outXmlFilePath"));
            saver.Parameters.Add(new CodeParameterDeclarationExpression(writingTypeName, "objectToWrite"));

            // FileMode.Create creates the file or truncates an existing one.
            CodeObjectCreateExpression outputStream = new CodeObjectCreateExpression(typeof(FileStream), new CodeArgumentReferenceExpression(saver.Parameters[0].Name),
                new CodeVariableReferenceExpression("System.IO.FileMode.Create"), new CodeVariableReferenceExpression("System.IO.FileAccess.Write"));

            // The object is converted before the file is created or truncated, and the stream is
            // closed in a finally block, so a failure in Serialize closes it too.
            CodeVariableDeclarationStatement outputStreamVar = new CodeVariableDeclarationStatement(typeof(Stream), "stream", outputStream);
            CodeVariableReferenceExpression outputStreamVarRef = new CodeVariableReferenceExpression(outputStreamVar.Name);

            CodeTypeReferenceExpression writerTypeRef = new CodeTypeReferenceExpression(xmlWriter.Name);
            // The static call picks the GetProxyClass overload whose parameter is the root
            // interface, since objectToWrite is declared with that type.
            CodeMethodInvokeExpression decopier = new CodeMethodInvokeExpression(writerTypeRef, "GetProxyClass", new CodeArgumentReferenceExpression(saver.Parameters[1].Name));
            CodeVariableDeclarationStatement decopiedVar = new CodeVariableDeclarationStatement(schemaRootClassName, "rawObj", decopier);
            saver.Statements.Add(decopiedVar);
            saver.Statements.Add(outputStreamVar);

            CodeMethodInvokeExpression serializeCall = new CodeMethodInvokeExpression(serialPropRef, "Serialize", outputStreamVarRef, new CodeVariableReferenceExpression(decopiedVar.Name));
            saver.Statements.Add(new CodeTryCatchFinallyStatement(new CodeStatement[] { new CodeExpressionStatement(serializeCall) },
                new CodeCatchClause[0], new CodeStatement[] { new CodeExpressionStatement(new CodeMethodInvokeExpression(new CodeVariableReferenceExpression(outputStreamVar.Name), "Close")) }));

            xmlWriter.Members.Add(saver);
            //--------------------------------------//
            saver = new CodeMemberMethod();
            saver.Name = "WriteToStream";
            saver.Attributes = MemberAttributes.Public;
            saver.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "outXmlStream"));
            // Direction Out makes the first parameter "out string outXmlStream", which receives
            // the serialized XML text.
            saver.Parameters[0].Direction = FieldDirection.Out;
            saver.Parameters.Add(new CodeParameterDeclarationExpression(writingTypeName, "objectToWrite"));

            // 2000 is only the StringBuilder's starting capacity; it grows as needed.
            CodeObjectCreateExpression createStrPtr = new CodeObjectCreateExpression(typeof(StringBuilder), new CodePrimitiveExpression(2000));
            CodeVariableDeclarationStatement strPtrVar = new CodeVariableDeclarationStatement(typeof(StringBuilder), "str", createStrPtr);
            CodeVariableReferenceExpression strPtrVarRef = new CodeVariableReferenceExpression(strPtrVar.Name);
            saver.Statements.Add(strPtrVar);

            CodeObjectCreateExpression writerCreate = new CodeObjectCreateExpression(typeof(StringWriter), strPtrVarRef);
            CodeVariableDeclarationStatement writerVar = new CodeVariableDeclarationStatement(typeof(StringWriter), "writer", writerCreate);
            CodeVariableReferenceExpression writerVarRef = new CodeVariableReferenceExpression(writerVar.Name);
            saver.Statements.Add(writerVar);

            writerTypeRef = new CodeTypeReferenceExpression(xmlWriter.Name);
            decopier = new CodeMethodInvokeExpression(writerTypeRef, "GetProxyClass", new CodeArgumentReferenceExpression(saver.Parameters[1].Name));
            decopiedVar = new CodeVariableDeclarationStatement(schemaRootClassName, "rawObj", decopier);
            saver.Statements.Add(decopiedVar);

            serializeCall = new CodeMethodInvokeExpression(serialPropRef, "Serialize", writerVarRef, new CodeVariableReferenceExpression(decopiedVar.Name));
            saver.Statements.Add(serializeCall);
            // The StringWriter writes straight into the StringBuilder, so the text is taken from
            // the builder after the writer is closed.
            saver.Statements.Add(new CodeMethodInvokeExpression(writerVarRef, "Close"));
            saver.Statements.Add(new CodeAssignStatement(new CodeArgumentReferenceExpression(saver.Parameters[0].Name),
                new CodeMethodInvokeExpression(strPtrVarRef, "ToString")));

            xmlWriter.Members.Add(saver);
            //--------------------------------------//
            return xmlWriter;
        }

        /// <summary>
        /// Builds the class Name+"Wrapper", which implements "I"+Name. The proxy's own member
        /// objects are retyped in place and then shared with the wrapper, so the parsed proxy
        /// namespace is changed too. Copy statements are gathered in copyCode and used by two
        /// constructors, one taking the interface and one taking the proxy class.
        /// </summary>
        private CodeTypeDeclaration GenerateComWrapper(CodeTypeDeclaration classType)
        {
            CodeTypeDeclaration implClass = new CodeTypeDeclaration(classType.Name + "Wrapper");
            implClass.IsClass = true;
            implClass.Attributes = MemberAttributes.Public;
            implClass.BaseTypes.Add("I" + classType.Name);
            this.AddComAttributes(implClass);

            CodeConstructor emptyCtor = new CodeConstructor();
            // The parameterless constructor is internal and is reached through the factory's
            // CreateX methods.
            emptyCtor.Attributes = MemberAttributes.Assembly;

            implClass.Members.Add(emptyCtor);

            CodeStatementCollection copyCode = new CodeStatementCollection();

            foreach (CodeTypeMember mem in classType.Members)
            {
                if (mem != null)
                {
                    if (mem is CodeMemberField)
                    {
                        CodeMemberField field = mem as CodeMemberField;
                        // A field of a proxy class type becomes the wrapper type and keeps its
                        // array rank and options: an "Address[]" field becomes "AddressWrapper[]".
                        if (m_schemaObjectsLst.Contains(field.Type.BaseType))
                        {
                            CodeTypeReference original = field.Type;
                            field.Type = new CodeTypeReference(original.BaseType + "Wrapper");
                            field.Type.ArrayRank = original.ArrayRank;
                            field.Type.Options = original.Options;
                        }
                    }
                    else if (mem is CodeMemberProperty)
                    {
                        CodeMemberProperty prop = mem as CodeMemberProperty;

                        CodeArgumentReferenceExpression parmReference = new CodeArgumentReferenceExpression("wrappedObject");
                        CodePropertyReferenceExpression left = new CodePropertyReferenceExpression(parmReference, prop.Name);
                        CodePropertyReferenceExpression right = new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), prop.Name);

                        if (m_schemaObjectsLst.Contains(prop.Type.BaseType))
                        {
                            CodeTypeReference original = prop.Type;
                            // The property's public type becomes the interface, so "Address"
                            // becomes "IAddress", while the field it sets is retyped to
                            // AddressWrapper by the field branch.
                            prop.Type = new CodeTypeReference("I" + original.BaseType);
                            prop.Type.ArrayRank = original.ArrayRank;

                            if (original.ArrayRank < 1)
                            {
                                // This assumes the proxy setter is a single assignment "field =
                                // value". The value is wrapped in a new wrapper, so a value that
                                // is already a wrapper gets copied again; null stays null.
                                CodeAssignStatement assignedValue = prop.SetStatements[0] as CodeAssignStatement;
                                CodeExpression valueRef = new CodeVariableReferenceExpression("value");
                                CodePrimitiveExpression nullRef = new CodePrimitiveExpression(null);
                                // The resulting setter is: if (value == null) field = null; else
                                // field = new AddressWrapper(value);. The right side of
                                // assignedValue is changed after it is placed in the else branch,
                                // which works because that branch holds the same object.
                                prop.SetStatements[0] = new CodeConditionStatement(new CodeBinaryOperatorExpression(valueRef, CodeBinaryOperatorType.IdentityEquality, nullRef),
                                    new CodeStatement[] { new CodeAssignStatement(assignedValue.Left, nullRef) }, new CodeStatement[] { assignedValue });
                                assignedValue.Right = new CodeObjectCreateExpression(original.BaseType + "Wrapper", valueRef);

                                // copyCode assigns through this.Prop, so the wrapping setter above
                                // runs once more on a wrapper that was just built. A null property
                                // is not copied, and the new wrapper's stays null.
                                CodeBinaryOperatorExpression isSet = new CodeBinaryOperatorExpression(left, CodeBinaryOperatorType.IdentityInequality, nullRef);
                                copyCode.Add(new CodeConditionStatement(isSet, new CodeAssignStatement(right, new CodeObjectCreateExpression(original.BaseType + "Wrapper", left))));
                            }
                            else
                            {
                                // Arrays follow the same rule as single values: the setter's first
                                // statement must be an assignment, and its two sides become the
                                // source and target of the copy loop.
                                CodeAssignStatement assignedValue = prop.SetStatements[0] as CodeAssignStatement;
                                prop.SetStatements.Clear();
                                // The setter becomes: if (value == null) field = null; else {
                                // field = new AddressWrapper[value.Length]; then field[i] = new
                                // AddressWrapper(value[i]) for each i }. A two-element array
                                // produces two new wrappers.
                                prop.SetStatements.AddRange(this.CreateArrayCopyCode(assignedValue.Right, assignedValue.Left, new CodeTypeReference(original.BaseType + "Wrapper")));
                                // Unlike the single-value case, the constructors fill the field
                                // directly from wrappedObject.Prop rather than going through the
                                // setter, so each element is wrapped once.
                                copyCode.AddRange(this.CreateArrayCopyCode(new CodePropertyReferenceExpression(new CodeArgumentReferenceExpression("wrappedObject"), prop.Name), assignedValue.Left, new CodeTypeReference(original.BaseType + "Wrapper")));
                            }
                        }
                        else if (m_schemaEnumLst.Contains(prop.Type.BaseType))
                        {
                            // Enums are copied by member name: this.P = (E)Enum.Parse(typeof(E),
                            // wrappedObject.P.ToString()), where E is the property's type as
                            // written in the proxy.
                            CodeTypeOfExpression enumType = new CodeTypeOfExpression(prop.Type);
                            CodeMethodInvokeExpression enumParse = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(Enum)), "Parse",
                                enumType, new CodeMethodInvokeExpression(left, "ToString"));
                            copyCode.Add(new CodeAssignStatement(right, new CodeCastExpression(enumType.Type, enumParse)));
                        }
                        else
                        {
                            // Every other property is copied by plain assignment through the
                            // wrapper's own setter.
                            copyCode.Add(new CodeAssignStatement(right, left));
                        }

                    }

                    // Every non-null member is added, including fields, properties and anything
                    // else the proxy class declares, whether or not it was changed above.
                    implClass.Members.Add(mem);
                }
            }

            // Both copy constructors get the same statements. Those statements only name
            // "wrappedObject", so one body fits an interface argument and a proxy argument alike.
            emptyCtor = new CodeConstructor();
            emptyCtor.Attributes = MemberAttributes.Assembly;
            emptyCtor.Parameters.Add(new CodeParameterDeclarationExpression("I" + classType.Name, "wrappedObject"));
            emptyCtor.Statements.AddRange(copyCode);
            implClass.Members.Add(emptyCtor);

            emptyCtor = new CodeConstructor();
            emptyCtor.Attributes = MemberAttributes.Assembly;
            // This overload lets ReadFromFile and ReadFromStream wrap a newly deserialized root
            // proxy.
            emptyCtor.Parameters.Add(new CodeParameterDeclarationExpression(classType.Name, "wrappedObject"));
            emptyCtor.Statements.AddRange(copyCode);
            implClass.Members.Add(emptyCtor);

            return implClass;
        }

        /// <summary>
        /// Adds GuidAttribute and ComVisibleAttribute to a class or interface, and
        /// InterfaceTypeAttribute to an interface. The first base type decides whether the type is
        /// the factory, so every type passed in needs at least one base type.
        /// </summary>
        private void AddComAttributes(CodeTypeDeclaration type)
        {
            if (!type.IsInterface && !type.IsClass)
            {
                throw new ArgumentException("Cannot add COM attributes to non class or interface", "type");
            }

            /*--------Add Guid----------*/
            CodeAttributeDeclaration guidAttrib = new CodeAttributeDeclaration(new CodeTypeReference(typeof(GuidAttribute)));

			CodeExpression guidVal = null;
			// Types other than the factory get a new uppercase GUID on each run, so their GUIDs
			// change between generations. The factory uses the stored caller GUID in its default
			// lowercase form.
			if(type.BaseTypes[0].BaseType != "IXmlFactory") 
			{
				guidVal = new CodePrimitiveExpression(Guid.NewGuid().ToString().ToUpper());
			}
			else
			{
				guidVal = new CodePrimitiveExpression(m_factoryImpGuid.ToString());
			}
                
            guidAttrib.Arguments.Add(new CodeAttributeArgument(guidVal));
            type.CustomAttributes.Add(guidAttrib);
            /*--------------------------*/

            /*--------Expose to COM----------*/
            CodeAttributeDeclaration comAttrib = new CodeAttributeDeclaration(new CodeTypeReference(typeof(ComVisibleAttribute)));

            CodeExpression visibleVal = null;
            // Only the factory is COM-visible; the reader, writer and wrappers are reached through
            // the interface types its methods return.
            if (type.BaseTypes[0].BaseType == "IXmlFactory")
            {
                visibleVal = new CodePrimitiveExpression(true);
            }
            else
            {
                visibleVal = new CodePrimitiveExpression(false);
            }

            comAttrib.Arguments.Add(new CodeAttributeArgument(visibleVal));
            type.CustomAttributes.Add(comAttrib);
            /*--------------------------*/

            /*--------Add InterfaceTypeAttribute----------*/
            if (type.IsInterface)
            {                
                CodeAttributeDeclaration interAttrib = new CodeAttributeDeclaration(new CodeTypeReference(typeof(InterfaceTypeAttribute)));
                // InterfaceIsIUnknown declares the interface as IUnknown-based rather than dual or
                // dispatch-only.
                CodePropertyReferenceExpression comIntType = new CodePropertyReferenceExpression(new CodeVariableReferenceExpression("System.Runtime.InteropServices.ComInterfaceType"), "InterfaceIsIUnknown");
                interAttrib.Arguments.Add(new CodeAttributeArgument(comIntType));

                type.CustomAttributes.Add(interAttrib);
            }
        }
        
        /// <summary>
        /// Same shape as CreateComplexArrayToRawArrayCopyCode, but each element is wrapped with new
        /// T(source[i]) instead of a GetProxyClass call. The single statement is returned in a
        /// collection so callers can AddRange it.
        /// </summary>
        private CodeStatementCollection CreateArrayCopyCode(CodeExpression sourceArray, CodeExpression targetArray, CodeTypeReference arrayType)
        {
            CodePrimitiveExpression nullRef = new CodePrimitiveExpression(null);
            CodeAssignStatement setToNull = new CodeAssignStatement(targetArray, nullRef);

            List<CodeStatement> arrayCopyOnLst = new List<CodeStatement>();

            CodePropertyReferenceExpression arrayLen = new CodePropertyReferenceExpression(sourceArray, "Length");
            CodeAssignStatement initCopyBuff = new CodeAssignStatement(targetArray, new CodeArrayCreateExpression(arrayType, arrayLen));
            arrayCopyOnLst.Add(initCopyBuff);

            CodeIterationStatement loop = this.CreateIterationStatement("i", arrayLen);
            CodeAssignStatement copyStatement = new CodeAssignStatement(
                new CodeArrayIndexerExpression(targetArray, new CodeVariableReferenceExpression("i")),
                new CodeObjectCreateExpression(arrayType, new CodeArrayIndexerExpression(sourceArray, new CodeVariableReferenceExpression("i"))));
            loop.Statements.Add(copyStatement);

            arrayCopyOnLst.Add(loop);

            CodeBinaryOperatorExpression checkIsNullCond = new CodeBinaryOperatorExpression(sourceArray, CodeBinaryOperatorType.ValueEquality, nullRef);

            CodeConditionStatement containmentCheck = new CodeConditionStatement(checkIsNullCond, new CodeStatement[] { setToNull }, arrayCopyOnLst.ToArray());
            return new CodeStatementCollection(new CodeStatement[] { containmentCheck });
        }

        private CodeIterationStatement CreateIterationStatement(string iteratorIndexVarName, CodeExpression iterationCount)
        {
            // Emits for (int i = 0; i < count; i = i + 1). The step is written as an assignment
            // because CodeDom has no increment operator. For a count of 3, the body runs with i =
            // 0, 1 and 2.
            CodeVariableDeclarationStatement loopVariableRef = new CodeVariableDeclarationStatement(typeof(int), iteratorIndexVarName, new CodePrimitiveExpression(0));
            CodeIterationStatement loop = new CodeIterationStatement(loopVariableRef, new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression(iteratorIndexVarName), CodeBinaryOperatorType.LessThan, iterationCount),
                new CodeAssignStatement(new CodeVariableReferenceExpression(iteratorIndexVarName), new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression(iteratorIndexVarName), CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1))));

            return loop;
        }

        /// <summary>
        /// Names of the proxy classes found in the parsed namespace. Lookups compare
        /// CodeTypeReference.BaseType with these names exactly, so only properties typed with the
        /// same simple name are treated as wrapped types.
        /// </summary>
        private List<string> m_schemaObjectsLst = new List<string>();
        /// <summary>
        /// Names of the proxy enums. Properties of these types are copied by member name through
        /// Enum.Parse, both into wrappers and back into proxies.
        /// </summary>
        private List<string> m_schemaEnumLst = new List<string>();
    }
}
