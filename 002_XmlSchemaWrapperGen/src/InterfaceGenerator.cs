using System;
using System.IO;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using ICSharpCode.NRefactory.Visitors;
using ICSharpCode.NRefactory;
using System.Runtime.InteropServices;

namespace XmlSchemaWrapperGen
{
    /// <summary>
    /// Converts existing code of XML proxy objects into COM interfaces, ready to be used
    /// by build in bring code, or over ActiveX / COM middleware.
    /// </summary>
    /// <remarks>
    /// The COM interfaces are writen into a new namespace, with the same name of the source
    /// namescpae plus the ".ComXml.Interfaces" string as suffix. Although the generated code is complete,
    /// It is recomennded to look at it and correct minor imperfections, like omitted imports.
    /// The output is a unit file, ready for compilation into a single assembly that specifies
    /// the interfaces of the wrapped proxy objects, plus companion interfaces for providing
    /// options to read and write XMLs.
    /// </remarks>
    /// <example>
    /// This genreator outputs the follwoing inrefaces for each XMLSchema type:
    /// <list type="bullet">
    /// <item><description>For each XML element that has child elements there are interface wusing the original element name and field names.</description></item>
    /// <item><description> enum types become COM visible enums.</description></item>
    ///<item><description><c>IXmlFactory</c> -- an interface for constructing the root element type</description></item>
    /// <item><description><c>IXmlReader</c> -- an interface for reading the root element from XMl formatted data</description></item>
    /// <item><description><c>IXmlWriter</c> -- an interface for writing the root element from into a XMl formatted data</description></item>
    /// <item><description><c>IXmlValidator</c> -- an interface for getting notifications of validation erros and warnings</description></item>
    /// </list>
    /// The methd <see cref="CreateComWrapperInterface(TextReader,SupportedLanguage,Guid)"/> trasforms a proxy generated source code into 
    /// a COM wrapper interface of it.
    /// </example>
    public class InterfaceGenerator
    {
        /// <summary>List of class types defined in the schema</summary>
        List<string> m_schemaClassList = new List<string>();

        /// <summary>Default constructor</summary>
        public InterfaceGenerator() 
        {
        }


        /// <summary>
        /// Transforms a source code file of a C# or VB XML proxy generated from XSD wuth xsd.exe into COM wrapping interfaces.
        /// </summary>
        /// <param name="proxyFileCode">TextReader to sourse code (stream or file) of proxy classes for XML serialization.</param>
        /// <param name="language">The language for the source code. CSharp Or VB are suported.</param>
        /// <param name="outputFilepath">The location to save the generated code to save the code.</param>
        /// <param name="factoryGuid">GUID that suppose to represent the factory in a registery</param>
        /// <exception cref="System.IO.InvalidDataException">Thrown if errors are detected in the source code passed for parsing</exception>
        /// <exception cref="System.ArgumentException">Thrown if the source code does not contain 
        /// a class type with <see cref="System.Xml.Serialization.XmlRootAttribute"/> attribute.</exception>
        /// <exception cref="System.ArgumentNullException">Thrown if the filepath to output the code to is null or points to an empty file or to a file in a non existing directory.</exception>
        /// <remarks>
        /// <para><b>For this methd to complete succesfully "xsd.exe" must be called on a schema with "XmlElement" feature switch</b></para>
        /// <para>
        /// The wrapping interface class uses the XmlRootAttribute to desicde what is the type that represent the root element of the XML serialization.
        /// Later on additional types are added to the new code as well
        /// </para>
        /// For correct COM interface marshalling, the code notates all input classes with COM attributes. The programer can add ather COM configuration
        /// syntax after the wrapping.
        /// </remarks>
        public void CreateComWrapperInterface(TextReader proxyFileCode, SupportedLanguage language, Guid factoryGuid, string outputFilepath)
        {
            if (proxyFileCode == null)
            {
                throw new System.ArgumentNullException("proxyFileCode");
            }

            // This must be set before TransformToInterfaces runs, because AddComAttributes reads
            // it when it builds the Guid attribute of IXmlFactory.
            m_factoryInterfaceGuid = factoryGuid;

            // The class list is cleared on every call, because GenerateComInterface checks
            // property types against it and names left from an earlier file would map unrelated
            // types to interfaces.
            m_schemaClassList.Clear();
            string codeToParse = proxyFileCode.ReadToEnd();

            // The text is read once into a string so that it can be scanned for the root class and
            // then parsed again from a fresh reader.
            string rootType = GetRootElementClassName(new StringReader(codeToParse));

            if (string.IsNullOrEmpty(rootType))
            {
                throw new System.ArgumentException("Failed locate the class that describes the XML root element in the code file", "proxyFile");
            }

            TextReader stringReader = new StringReader(codeToParse);
            // Only the first namespace that still has types after Parse is converted; types in any
            // later namespace are ignored. If Parse removed every namespace, indexing fails with
            // ArgumentOutOfRangeException.
            CodeNamespace codeNs = Parse(stringReader, language).Namespaces[0];

            CodeNamespace wrapperCodeNs = TransformToInterfaces(codeNs, rootType);

            WriteCode(wrapperCodeNs, language, outputFilepath);
        }

        /// <summary>
        /// Transforms a source code file of a C# or VB XML proxy generated from XSD wuth xsd.exe into COM wrapping interfaces.
        /// </summary>
        /// <param name="proxyFileCode">TextReader to sourse code (stream or file) of proxy classes for XML serialization.</param>
        /// <param name="language">The language for the source code. CSharp Or VB are suported.</param>
        /// <param name="factoryGuid">GUID that suppose to represent the factory in a registery</param>
        /// <exception cref="System.IO.InvalidDataException">Thrown if errors are detected in the source code passed for parsing</exception>
        /// <exception cref="System.ArgumentException">Thrown if the source code does not contain 
        /// a class type with <see cref="System.Xml.Serialization.XmlRootAttribute"/> attribute.</exception>
        /// <returns>A CodeDOM structure representing the generated file.</returns>
        /// <remarks>
        /// <para><b>For this methd to complete succesfully "xsd.exe" must be called on a schema with "XmlElement" feature switch</b></para>
        /// <para>
        /// The wrapping interface class uses the XmlRootAttribute to desicde what is the type that represent the root element of the XML serialization.
        /// Later on additional types are added to the new code as well
        /// </para>
        /// For correct COM interface marshalling, the code notates all input classes with COM attributes. The programer can add ather COM configuration
        /// syntax after the wrapping.
        /// </remarks>
        public CodeNamespace CreateComWrapperInterface(TextReader proxyFileCode, SupportedLanguage language, Guid factoryGuid)
        {
            if (proxyFileCode == null)
            {
                throw new System.ArgumentNullException("proxyFileCode");
            }

            // As in the other overload, the factory GUID must be stored before the transform,
            // because AddComAttributes reads it.
            m_factoryInterfaceGuid = factoryGuid;

            // The list is cleared so that class names from an earlier call do not leak into
            // property type mapping.
            m_schemaClassList.Clear();
            string codeToParse = proxyFileCode.ReadToEnd();

            string rootType = GetRootElementClassName(new StringReader(codeToParse));

            if (string.IsNullOrEmpty(rootType))
            {
                throw new System.ArgumentException("Failed locate the class that describes the XML root element in the code file", "proxyFile");
            }

            TextReader stringReader = new StringReader(codeToParse);
            // Only the first non-empty namespace of the parsed unit is used.
            CodeNamespace codeNs = Parse(stringReader, language).Namespaces[0];

            return TransformToInterfaces(codeNs, rootType);
        }


        /// <summary>
        /// Pareses an xml serailizable class that uses the <see cref="System.Xml.Serialization.XmlRootAttribute"/> 
        /// attribute to find out the class that represents the root element of the XML.
        /// </summary>
        /// <param name="xsdSchemaCodeReader">The text reader that contains the code of an xml serializable object</param>
        /// <returns>The class name that repesents the root element</returns>
        private string GetRootElementClassName(TextReader xsdSchemaCodeReader)
        {
            string fullCode = xsdSchemaCodeReader.ReadToEnd();
            // Finds the first "XmlRootAttribute" text anywhere, including inside comments or
            // strings, and returns null when absent so the caller raises ArgumentException.
            int rootAttrPos = fullCode.IndexOf("XmlRootAttribute");

            if (rootAttrPos < 0)
            {
                return null;
            }

            // The search starts after the attribute, so the first " class " following it is taken
            // as the root class, which assumes the attribute sits directly above that class. Case
            // is ignored, so VB's "Partial Public Class" is found too.
            int classNamePos = fullCode.IndexOf(" class ", rootAttrPos, StringComparison.OrdinalIgnoreCase);

            if (classNamePos < 0)
            {
                return null;
            }

            string alphabet = "abcdefghijklmnopqrstuvwxyz";
            // IndexOfAny returns -1 when no letter follows, so both the lower and upper case
            // searches are run and merged below.
            int nameStart = fullCode.IndexOfAny(alphabet.ToCharArray(), classNamePos + " class ".Length);

            int upperCaseNameStart = fullCode.IndexOfAny(alphabet.ToUpper().ToCharArray(), classNamePos + " class ".Length);

            // When both cases were found, the earlier position wins; when only one was found, Max
            // picks the found one over -1.
            if (nameStart > 0 && upperCaseNameStart > 0)
            {
                nameStart = Math.Min(nameStart, upperCaseNameStart);
            }
            else
            {
                // If neither case was found both values are -1, and the Substring below will then
                // throw ArgumentOutOfRangeException.
                nameStart = Math.Max(nameStart, upperCaseNameStart);
            }

            char[] delimiters = { ' ', ';', ':', '\r', '\n' };
            // The name ends at a space, ';', ':' or a line break, so "class Foo : Base" yields "Foo"
            // and VB's "Class Foo" at the end of its line yields "Foo".
            int nameEnd = fullCode.IndexOfAny(delimiters, nameStart);

            // For "public partial class Order : object" the name starts at 'O' and ends at the
            // space, giving "Order".
            string className = fullCode.Substring(nameStart, nameEnd - nameStart);

            return className;
        }

        #region Code genration and parsing of a specific language

        /// <summary>
        /// Writes the CodeDom Structure to a code file
        /// </summary>
        /// <param name="code">The namespace to write</param>
        /// <param name="language">Language (CSharp / VB) to write in</param>
        /// <param name="filePath">File to write the code to</param>
        private void WriteCode(CodeNamespace code, SupportedLanguage language, string filePath)
        {
            // Any language other than CSharp is written as Visual Basic.
            string langStr = language == SupportedLanguage.CSharp ? "CSharp" : "VisualBasic";
            //get a valid instance of the code generator
            CodeDomProvider codeProvider = CodeDomProvider.CreateProvider(langStr);
            //easer to manipulate with code parameters if they are saved in a wrapper object.
            CodeGeneratorOptions codeGenOptions = new CodeGeneratorOptions();
            //we need to overrite some default parameters, different generoting tools use other opitons now.
            codeGenOptions.BlankLinesBetweenMembers = true;
            codeGenOptions.ElseOnClosing = false;
            // VerbatimOrder keeps members in the order they were added, so the factory's Create
            // methods follow the order of the source classes.
            codeGenOptions.VerbatimOrder = true;

            //we must dispose the stream writer after geberiton the code, else it will not flush to the file in the disk.
            StreamWriter writer = new StreamWriter(filePath);
            try
            {
                codeProvider.GenerateCodeFromNamespace(code, writer, codeGenOptions);
            }
            finally
            {
                // Closing the writer flushes the buffered text to disk, even when generation
                // throws.
                writer.Close();
            }
        }


        /// <summary>
        /// Parses CSharp or VB code
        /// </summary>
        /// <param name="reader">Text stream to the code</param>
        /// <param name="language">The language SupportedLanguage.CSharp or SupportdLanguage.VBNet</param>
        /// <returns>Parsed code compile unit</returns>
        /// <exception cref="System.IO.InvalidDataException" />
        private CodeCompileUnit Parse(TextReader reader, SupportedLanguage language)
        {
            //get an NRefactory parser
            IParser myParser = ParserFactory.CreateParser(language, reader);
            //parse the code file
            myParser.Parse(); 
            //check for errors
            if (myParser.Errors.Count > 0)
            {
                string msg = string.Format("{0} errors detected while parsing the code stream: \r\n{1}", myParser.Errors.Count, myParser.Errors.ErrorOutput);
                // Any parse error aborts the whole run, so no partial output is produced from
                // broken input.
                throw new System.IO.InvalidDataException(msg); 
            }

            //convert the NRefactory AST structure to CodeDOM
            CodeDomVisitor visitor = new CodeDomVisitor();
            visitor.VisitCompilationUnit(myParser.CompilationUnit, null);

            //remove empty namespaces, because the root element should have no namespace name
            for (int i = 0; i < visitor.codeCompileUnit.Namespaces.Count; i++)
            {
                if (visitor.codeCompileUnit.Namespaces[i].Types.Count == 0)
                {
                    // Decrementing i after RemoveAt keeps the loop from skipping the element that
                    // shifts into the removed slot.
                    visitor.codeCompileUnit.Namespaces.RemoveAt(i);
                    i--;
                }
            }
            return visitor.codeCompileUnit;
        }

        #endregion

        #region Code generation and tranformation methad

        /// <summary>
        /// Transformas CodeDOM namepace into namespace containign only COM interface classes
        /// that are loosley based yet different in structure from the orignal classes</summary>
        /// <param name="proxyNs">Namespace as returned from <see cref="Parse"/></param>
        /// <param name="rootClassName">Class name to be found</param>
        /// <returns>CodeDOM structure with transformto COM interfaces with types used by them.</returns>
        private CodeNamespace TransformToInterfaces(CodeNamespace proxyNs, string rootClassName)
        {
            // The output namespace name is derived from the source one; for "Acme.Orders" it is
            // "Acme.Orders.ComXml.Interfaces", and for the global namespace "ComXml.Interfaces".
            CodeNamespace comInterfaces = new CodeNamespace((proxyNs.Name.Length > 0 ? proxyNs.Name + "." : "") + "ComXml.Interfaces");

            //Create ehlper interface defintions and ronraps then with COM marshalling attributes
            CodeTypeDeclaration validatorInterface = AddValidatorInterface(comInterfaces);

            // The reader and writer work with the root's interface name, so the "I" prefix must
            // match the one GenerateComInterface gives that class.
            CodeTypeDeclaration readerInterface = CreateObjectReaderInterface("I" + rootClassName);
            CodeTypeDeclaration writerInterface = CreateObjectWriterInterface("I" + rootClassName);
            CodeTypeDeclaration factoryInterface = CreateFactoryInterface(readerInterface, writerInterface, validatorInterface);
            // The factory is added before the per-class loop, which appends one Create method to
            // it for every schema class.
            comInterfaces.Types.Add(factoryInterface);

            comInterfaces.Types.AddRange(new CodeTypeDeclaration[] { readerInterface, writerInterface });

            // All class names are collected before any interface is generated, so properties that
            // refer to classes declared later in the file still map to their interfaces.
            foreach (CodeTypeDeclaration classDef in proxyNs.Types)
            {
                if (classDef.IsClass)
                {
                    m_schemaClassList.Add(classDef.Name);
                }
            }

            foreach (CodeTypeDeclaration classDef in proxyNs.Types)
            {
                if (classDef.IsClass)
                {
                    CodeTypeDeclaration newInterface = this.GenerateComInterface(classDef);
                    comInterfaces.Types.Add(newInterface);
                    // The method name is built from the interface name without its "I", so IOrder
                    // gives CreateOrder.
                    this.AddFactoryCreationMthd(factoryInterface, newInterface);
                }
                else if (classDef.IsEnum)
                {
                    // Enums are copied as they are, with COM attributes added to the original
                    // declaration, which changes the input namespace as well.
                    AddComAttributes(classDef);
                    comInterfaces.Types.Add(classDef);
                }
            }

            return comInterfaces;
        }

        /// <summary>Create an interface for a factory of type of XSD XML elements.</summary>
        /// <param name="reader">Reader interface for the defined schema</param>
        /// <param name="writer">Writer interface for the defined schema</param>
        /// <param name="validator">Validation events notificaion interface</param>
        CodeTypeDeclaration CreateFactoryInterface(CodeTypeDeclaration reader, CodeTypeDeclaration writer, CodeTypeDeclaration validator)
        {
            CodeTypeDeclaration factory = new CodeTypeDeclaration("IXmlFactory");
            factory.IsInterface = true;
            factory.Attributes = MemberAttributes.Public;
            factory.Comments.Add(new CodeCommentStatement("<summary>Interface for constructing XML reading and writing objects according to a specific schema.</summary>", true));
            // AddComAttributes recognizes the factory by the exact name "IXmlFactory" and gives it
            // the caller's GUID rather than a fresh one, so renaming it here would break that
            // link.
            AddComAttributes(factory);

            CodeMemberMethod createMethod = new CodeMemberMethod();
            createMethod.Name = "CreateWriter";
            createMethod.ReturnType = new CodeTypeReference(writer.Name);
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates XML objects writer according to a specific schema.</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created writer.</returns>", true));
            factory.Members.Add(createMethod);

            createMethod = new CodeMemberMethod();
            createMethod.Name = "CreateReader";
            createMethod.ReturnType = new CodeTypeReference(reader.Name);
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates XML objects reader according to a specific schema.</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created reader.</returns>", true));
            factory.Members.Add(createMethod);

            // This is an overload of CreateReader that differs only by the validator parameter.
            createMethod = new CodeMemberMethod();
            createMethod.Name = "CreateReader";
            createMethod.ReturnType = new CodeTypeReference(reader.Name);
            createMethod.Parameters.Add(new CodeParameterDeclarationExpression(validator.Name, "validationHandler"));
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates XML objects writer according to a specific schema with validation handler.</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<param name=\"validationHandler\">Validation events handler</param>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created reader.</returns>", true));
            factory.Members.Add(createMethod);

            return factory;
        }

        /// <summary>Adds a type cretion methood defintio nto the factory interface</summary>
        /// <param name="factory">The factory definition</param>
        /// <param name="typeToCreate">The type returned from the new factory method</param>
        void AddFactoryCreationMthd(CodeTypeDeclaration factory, CodeTypeDeclaration typeToCreate)
        {
            // Substring(1) drops the "I" prefix that GenerateComInterface always adds; a name
            // without that prefix would lose its first letter.
            string name = typeToCreate.Name.Substring(1);
            CodeMemberMethod createMethod = new CodeMemberMethod();
            createMethod.Name = "Create" + name;
            createMethod.ReturnType = new CodeTypeReference(typeToCreate.Name);
            createMethod.Comments.Add(new CodeCommentStatement("<summary>Creates and returns " + typeToCreate.Name + "</summary>", true));
            createMethod.Comments.Add(new CodeCommentStatement("<returns>The created " + typeToCreate.Name + ".</returns>", true));
            factory.Members.Add(createMethod);
        }

        /// <summary>
        /// Defines an interface for receiveing validations for use by middle reader and writer.
        /// </summary>
        /// <returns>CodeDOM structure for the validation interface</returns>
        private CodeTypeDeclaration AddValidatorInterface(CodeNamespace codeNs)
        {
            // Severity enumeration
            CodeTypeDeclaration severityEnum = new CodeTypeDeclaration("ValidationSeverity");
            severityEnum.IsEnum = true;
            severityEnum.Attributes = MemberAttributes.Public;
            severityEnum.Comments.Add(new CodeCommentStatement("<summary>Represents the severity of the validation event</summary>", true));
            // Error has a type but no value, and Warning is declared with an empty type name, so
            // both rely on the default enum numbering in their order.
            CodeMemberField field = new CodeMemberField(typeof(System.Int32), "Error");
            field.Comments.Add(new CodeCommentStatement("<summary>Indicates a validation error occurred when validating the instance document. This applies to document type definitions (DTDs) and XML Schema definition language (XSD) schemas. The World Wide Web Consortium (W3C) validity constraints are considered errors. If no validation event handler has been created, errors throw an exception.</summary>", true));
            severityEnum.Members.Add(field);
            field = new CodeMemberField("", "Warning");
            field.Comments.Add(new CodeCommentStatement("<summary>Indicates that a validation event occurred that is not an error. A warning is typically issued when there is no DTD, or XML Schema to validate a particular element or attribute against. Unlike errors, warnings do not throw an exception if there is no validation event handler.</summary>", true));
            severityEnum.Members.Add(field);
            AddComAttributes(severityEnum);

            // The severity enum must be in the namespace because the validator's method parameter
            // refers to it by name.
            codeNs.Types.Add(severityEnum);


            //The interfac eitself
            CodeTypeDeclaration validator = new CodeTypeDeclaration("IXmlValidator");
            validator.IsInterface = true;
            validator.Attributes = MemberAttributes.Public;
            validator.Comments.Add(new CodeCommentStatement("<summary>Interface for an object that accepts XML validation events notification.</summary>", true));
            AddComAttributes(validator);

            CodeMemberMethod validationEvent = new CodeMemberMethod();
            validationEvent.Name = "OnXmlSchemaValidationError";
            validationEvent.Comments.Add(new CodeCommentStatement("<summary>This method is called whenever XML validation event occurs.</summary>", true));
            validationEvent.Comments.Add(new CodeCommentStatement("<param name=\"message\">Validation message in human language, specify the event</param>", true));
            validationEvent.Comments.Add(new CodeCommentStatement("<param name=\"severityLevel\">The severity level of the validation event, that can be warning or error</param>", true));
            validationEvent.Parameters.Add(new CodeParameterDeclarationExpression(typeof(System.String), "message"));
            validationEvent.Parameters.Add(new CodeParameterDeclarationExpression(severityEnum.Name, "severityLevel"));
            validator.Members.Add(validationEvent);
            codeNs.Types.Add(validator);
            return validator;
        }

        /// <summary>
        /// Defines an interface for readers of instance documents of the given target.
        /// </summary>
        /// <param name="readingTypeName">The class from which the interface is generated</param>
        /// <returns>CodeDOM structure for the reader interface</returns>
        private CodeTypeDeclaration CreateObjectReaderInterface(string readingTypeName)
        {
            CodeTypeDeclaration ret = new CodeTypeDeclaration("IXmlReader");
            ret.IsInterface = true;
            ret.Attributes = MemberAttributes.Public;
            ret.Comments.Add(new CodeCommentStatement("<summary>" + "XML reader that reads " + readingTypeName + " XML objects.</summary>", true));
            AddComAttributes(ret);

            CodeMemberMethod readFromFile = new CodeMemberMethod();
            readFromFile.Name = "ReadFromFile";
            readFromFile.Parameters.Add(new CodeParameterDeclarationExpression(typeof(System.String), "xmlFilePath"));
            readFromFile.ReturnType = new CodeTypeReference(readingTypeName);
            readFromFile.Comments.Add(new CodeCommentStatement("<summary>", true));
            readFromFile.Comments.Add(new CodeCommentStatement("Reads XML objects that implements the " + readingTypeName + " interface, from XML file." , true));
            readFromFile.Comments.Add(new CodeCommentStatement("</summary>", true));
            readFromFile.Comments.Add(new CodeCommentStatement("<param name=\"xmlFilePath\">Path to the XML file to read.</param>", true));
            readFromFile.Comments.Add(new CodeCommentStatement("<returns>The read object or null if reading failed.</returns>", true));
            ret.Members.Add(readFromFile);

            CodeMemberMethod readFromStream = new CodeMemberMethod();
            readFromStream.Name = "ReadFromStream";
            readFromStream.Parameters.Add(new CodeParameterDeclarationExpression(typeof(System.String), "xmlStream"));
            readFromStream.ReturnType = new CodeTypeReference(readingTypeName);
            readFromStream.Comments.Add(new CodeCommentStatement("<summary>", true));
            readFromStream.Comments.Add(new CodeCommentStatement("Reads XML objects that implements the " + readingTypeName + " interface, from XML string.", true));
            readFromStream.Comments.Add(new CodeCommentStatement("</summary>", true));
            readFromStream.Comments.Add(new CodeCommentStatement("<param name=\"xmlStream\">String that contains the XML to read from.</param>", true));
            readFromStream.Comments.Add(new CodeCommentStatement("<returns>The read object or null if reading failed.</returns>", true));
            ret.Members.Add(readFromStream);

            CodeMemberProperty hasValidationHandler = new CodeMemberProperty();
            hasValidationHandler.Name = "HasValidtionHandler";
            hasValidationHandler.Type = new CodeTypeReference(typeof(System.Boolean));
            hasValidationHandler.HasGet = true;
            hasValidationHandler.Comments.Add(new CodeCommentStatement("<summary>Gets whether or not the reader has registered validator</summary>", true));
            ret.Members.Add(hasValidationHandler);

            CodeMemberProperty schemaProperty = new CodeMemberProperty();
            schemaProperty.Name = "Schema";
            schemaProperty.Type = new CodeTypeReference(typeof(System.String));
            schemaProperty.HasGet = true;
            schemaProperty.Comments.Add(new CodeCommentStatement("<summary>Gets the XML schema, that the reader usesd.</summary>", true));
            ret.Members.Add(schemaProperty);

            return ret;
        }

        /// <summary>
        /// Defines an interface for writers of instance documents of the given target.
        /// </summary>
        /// <param name="writingTypeName">The class from which the interface is generated</param>
        /// <returns>CodeDOM structure for the writer interface</returns>
        private CodeTypeDeclaration CreateObjectWriterInterface(string writingTypeName)
        {
            CodeTypeDeclaration ret = new CodeTypeDeclaration("IXmlWriter");
            ret.IsInterface = true;
            ret.Attributes = MemberAttributes.Public;
            ret.Comments.Add(new CodeCommentStatement("<summary>" + "XML writer that writes " + writingTypeName + " XML objects.</summary>", true));
            AddComAttributes(ret);

            CodeMemberMethod writeToFile = new CodeMemberMethod();
            writeToFile.Name = "WriteToFile";
            writeToFile.Parameters.Add(new CodeParameterDeclarationExpression(typeof(System.String), "outXmlFilePath"));
            writeToFile.Parameters.Add(new CodeParameterDeclarationExpression(writingTypeName, "objectToWrite"));
            writeToFile.Comments.Add(new CodeCommentStatement("<summary>", true));
            writeToFile.Comments.Add(new CodeCommentStatement("Writes the given " + writingTypeName + " to XML file.", true));
            writeToFile.Comments.Add(new CodeCommentStatement("</summary>", true));
            writeToFile.Comments.Add(new CodeCommentStatement("<param name=\"outXmlFilePath\">Path to the XML file to write to.</param>", true));
            writeToFile.Comments.Add(new CodeCommentStatement("<param name=\"objectToWrite\">The XML object to write into the file.</param>", true));
            ret.Members.Add(writeToFile);

            CodeMemberMethod writeToStream = new CodeMemberMethod();
            writeToStream.Name = "WriteToStream";
            writeToStream.Parameters.Add(new CodeParameterDeclarationExpression(typeof(System.String), "outXmlStream"));
            // The first parameter is marked out, so the caller receives the produced XML string;
            // the index assumes it was added first.
            writeToStream.Parameters[0].Direction = FieldDirection.Out;
            writeToStream.Parameters.Add(new CodeParameterDeclarationExpression(writingTypeName, "objectToWrite"));
            writeToStream.Comments.Add(new CodeCommentStatement("<summary>", true));
            writeToStream.Comments.Add(new CodeCommentStatement("Writes the given " + writingTypeName + " to XML string.", true));
            writeToStream.Comments.Add(new CodeCommentStatement("</summary>", true));
            writeToStream.Comments.Add(new CodeCommentStatement("<param name=\"outXmlStream\">String to write the object into.</param>", true));
            writeToStream.Comments.Add(new CodeCommentStatement("<param name=\"objectToWrite\">The XML object to write into the string.</param>", true));
            ret.Members.Add(writeToStream);

            return ret;
        }

        /// <summary>
        /// Creates COM interface for a given CodeDOM code
        /// </summary>
        /// <param name="classType">The class type to wrap</param>
        /// <returns>Interface</returns>
        /// <remarks>
        /// <para>
        /// This function creates an interface with the exact internal name and elements the class type 
        /// has, plus all properties of that class are public, complied with COM and COM mashalling 
        /// (the right use of System.Runtime.InteropServices.* attributes)
        /// </para>
        /// <para>
        /// In-class data members that represent XML class elements are wrapped with properties
        /// </para>
        /// </remarks>
        private CodeTypeDeclaration GenerateComInterface(CodeTypeDeclaration classType)
        {
            CodeTypeDeclaration interfaceType = new CodeTypeDeclaration("I" + classType.Name);
            interfaceType.IsInterface = true;
            interfaceType.Attributes = MemberAttributes.Public;
            AddComAttributes(interfaceType);
            // Only properties are carried over; fields, methods and constructors of the proxy
            // class do not appear in the interface.
            foreach (CodeTypeMember member in classType.Members)
            {
                //if this member happens to be a property type, who's return type also happens to be part of
                //this schema, then instead of copying the property, we use it's interface
                if ((member != null) && (member is CodeMemberProperty))
                {
                    CodeMemberProperty property = (member as CodeMemberProperty);
                    CodeMemberProperty newProperty = new CodeMemberProperty();

                    // BaseType holds the element type of an array too, so an array of a schema
                    // class becomes an array of its interface.
                    if (m_schemaClassList.Contains(property.Type.BaseType))
                    {
                        newProperty.Type = new CodeTypeReference("I" + property.Type.BaseType);
                    }
                    else
                    {
                        newProperty.Type = property.Type;
                    }
                    // The rank is copied again because the new reference built from the name alone
                    // has rank 0.
                    newProperty.Type.ArrayRank = property.Type.ArrayRank;
                    newProperty.Name = property.Name;
                    // Every property becomes read-write in the interface, whatever accessors the
                    // source property had.
                    newProperty.HasSet = newProperty.HasGet = true;
                    interfaceType.Members.Add(newProperty);
                }
            }
            return interfaceType;
        }
        private Guid m_factoryInterfaceGuid;

        /// <summary>
        /// Adds CodeDom attributes to make the type comply with COM API and marshalling.
        /// </summary>
        /// <param name="type">The class or interface type declaration to add the attributes to.</param>
        private void AddComAttributes(CodeTypeDeclaration type)
        {
            // Structs and delegates are rejected, because only classes, interfaces and enums get
            // COM attributes here.
            if (!type.IsInterface && !type.IsClass && !type.IsEnum)
            {
                throw new ArgumentException("Cannot add COM attributes to non class or interface", "type");
            }

            CodeAttributeDeclaration declaration = new CodeAttributeDeclaration(new CodeTypeReference(typeof(GuidAttribute)));
            // the inside of the attribute has a string inside, it is represented by the next expression.
            CodeExpression exp = null;
            if (type.Name != "IXmlFactory")
            {
                // Every other type gets a new random GUID on each run, so regenerating the output
                // changes their identity.
                exp = new CodePrimitiveExpression(Guid.NewGuid().ToString().ToUpper());
            }
            else
            {
                // The factory keeps the caller's GUID so that its identity stays stable across
                // runs.
                exp = new CodePrimitiveExpression(m_factoryInterfaceGuid.ToString());
            }
            
            declaration.Arguments.Add(new CodeAttributeArgument(exp));
            type.CustomAttributes.Add(declaration);

            declaration = new CodeAttributeDeclaration(new CodeTypeReference(typeof(ComVisibleAttribute)));
            exp = new CodePrimitiveExpression(true);
            declaration.Arguments.Add(new CodeAttributeArgument(exp));
            type.CustomAttributes.Add(declaration);

            if (type.IsInterface)
            {
                declaration = new CodeAttributeDeclaration(new CodeTypeReference(typeof(InterfaceTypeAttribute)));
                // The enum value is written as a qualified name through a variable reference, so
                // the output compiles without a using directive for InteropServices.
                CodePropertyReferenceExpression propExp = new CodePropertyReferenceExpression(new CodeVariableReferenceExpression("System.Runtime.InteropServices.ComInterfaceType"), "InterfaceIsIUnknown");
                declaration.Arguments.Add(new CodeAttributeArgument(propExp));
                type.CustomAttributes.Add(declaration);
            }
        }
        #endregion


    }
}
