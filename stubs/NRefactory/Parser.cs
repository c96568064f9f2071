// Stand-in for SharpDevelop's NRefactory 4 (ICSharpCode.NRefactory): only the members that the
// generators call. Parsing is handed to Roslyn; CodeDomVisitor.cs builds the CodeDOM.
using System.IO;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using CS = Microsoft.CodeAnalysis.CSharp;
using VB = Microsoft.CodeAnalysis.VisualBasic;

namespace ICSharpCode.NRefactory
{
    /// <summary>The languages the parser reads.</summary>
    public enum SupportedLanguage
    {
        CSharp,
        VBNet
    }

    /// <summary>Creates a parser for a language.</summary>
    public static class ParserFactory
    {
        public static IParser CreateParser(SupportedLanguage language, TextReader textReader)
        {
            return new Parser(language, textReader);
        }
    }

    /// <summary>A parser of one code text.</summary>
    public interface IParser
    {
        Errors Errors { get; }
        CompilationUnit CompilationUnit { get; }
        void Parse();
    }

    /// <summary>The syntax errors found by <see cref="IParser.Parse"/>.</summary>
    public class Errors
    {
        private int m_count;
        private StringBuilder m_output = new StringBuilder();

        public int Count
        {
            get { return m_count; }
        }

        /// <summary>One line for each error: its line, column and message.</summary>
        public string ErrorOutput
        {
            get { return m_output.ToString(); }
        }

        internal void Add(Diagnostic error)
        {
            LinePosition position = error.Location.GetLineSpan().StartLinePosition;
            m_output.AppendFormat("-- line {0} col {1}: {2}", position.Line + 1, position.Character + 1, error.GetMessage());
            m_output.AppendLine();
            m_count++;
        }
    }

    /// <summary>The parsed code, in the language it was written in.</summary>
    public class CompilationUnit
    {
        internal SyntaxTree Tree;
        internal SupportedLanguage Language;
    }

    internal class Parser : IParser
    {
        private SupportedLanguage m_language;
        private TextReader m_reader;
        private Errors m_errors = new Errors();
        private CompilationUnit m_unit;

        internal Parser(SupportedLanguage language, TextReader reader)
        {
            m_language = language;
            m_reader = reader;
        }

        public Errors Errors
        {
            get { return m_errors; }
        }

        public CompilationUnit CompilationUnit
        {
            get { return m_unit; }
        }

        public void Parse()
        {
            string code = m_reader.ReadToEnd();
            m_unit = new CompilationUnit();
            m_unit.Language = m_language;
            m_unit.Tree = m_language == SupportedLanguage.CSharp ? CS.CSharpSyntaxTree.ParseText(code) : VB.VisualBasicSyntaxTree.ParseText(code);
            foreach (Diagnostic d in m_unit.Tree.GetDiagnostics())
            {
                if (d.Severity == DiagnosticSeverity.Error)
                {
                    m_errors.Add(d);
                }
            }
        }
    }
}
