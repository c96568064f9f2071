// Stand-in for NRefactory 4's CodeDomVisitor (ICSharpCode.NRefactory.Visitors): turns a parsed
// C# or VB unit into CodeDOM. Roslyn binds the unit, so both languages are read through the same
// symbols and operations and give the same CodeDOM.
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using CS = Microsoft.CodeAnalysis.CSharp;
using VB = Microsoft.CodeAnalysis.VisualBasic;

namespace ICSharpCode.NRefactory.Visitors
{
    public class CodeDomVisitor
    {
        /// <summary>The CodeDOM built by <see cref="VisitCompilationUnit"/>.</summary>
        public CodeCompileUnit codeCompileUnit = new CodeCompileUnit();

        private SemanticModel m_model;

        public object VisitCompilationUnit(CompilationUnit compilationUnit, object data)
        {
            // The stub compiles the unit against only the core library, System and System.Xml.
            // Types from any other assembly bind as error types, which TypeRef writes by their
            // plain name, whereas NRefactory's visitor needs no references and builds CodeDOM from
            // the parsed syntax.
            MetadataReference[] references = new Type[] { typeof(object), typeof(Uri), typeof(System.Xml.XmlReader) }
                .Select(t => (MetadataReference)MetadataReference.CreateFromFile(t.Assembly.Location)).ToArray();
            Compilation compilation;
            CodeNamespace globalNs = new CodeNamespace("");
            codeCompileUnit.Namespaces.Add(globalNs);
            SyntaxNode root = compilationUnit.Tree.GetRoot();
            if (compilationUnit.Language == SupportedLanguage.CSharp)
            {
                compilation = CS.CSharpCompilation.Create("proxy", new[] { compilationUnit.Tree }, references,
                    new CS.CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
                foreach (CS.Syntax.UsingDirectiveSyntax u in root.DescendantNodes().OfType<CS.Syntax.UsingDirectiveSyntax>())
                {
                    CS.Syntax.BaseNamespaceDeclarationSyntax owner = u.Parent as CS.Syntax.BaseNamespaceDeclarationSyntax;
                    CodeNamespace ns = owner == null ? globalNs : GetNamespace(owner.Name.ToString());
                    ns.Imports.Add(new CodeNamespaceImport(u.Name.ToString()));
                }
            }
            else
            {
                compilation = VB.VisualBasicCompilation.Create("proxy", new[] { compilationUnit.Tree }, references,
                    new VB.VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary, embedVbCoreRuntime: true));
                foreach (VB.Syntax.SimpleImportsClauseSyntax i in root.DescendantNodes().OfType<VB.Syntax.SimpleImportsClauseSyntax>())
                {
                    globalNs.Imports.Add(new CodeNamespaceImport(i.Name.ToString()));
                }
            }
            m_model = compilation.GetSemanticModel(compilationUnit.Tree);

            foreach (INamedTypeSymbol type in InSourceOrder(AllTypes(compilation.Assembly.GlobalNamespace)))
            {
                string nsName = type.ContainingNamespace.IsGlobalNamespace ? "" : type.ContainingNamespace.ToDisplayString();
                GetNamespace(nsName).Types.Add(ConvertType(type));
            }
            return null;
        }

        private static IEnumerable<INamedTypeSymbol> AllTypes(INamespaceSymbol ns)
        {
            return ns.GetTypeMembers().Concat(ns.GetNamespaceMembers().SelectMany(AllTypes));
        }

        private static IEnumerable<T> InSourceOrder<T>(IEnumerable<T> symbols) where T : ISymbol
        {
            return symbols.Where(s => !s.IsImplicitlyDeclared && s.Locations.Any(l => l.IsInSource))
                .OrderBy(s => s.Locations.First(l => l.IsInSource).SourceSpan.Start);
        }

        private CodeNamespace GetNamespace(string name)
        {
            foreach (CodeNamespace ns in codeCompileUnit.Namespaces)
            {
                if (ns.Name == name)
                {
                    return ns;
                }
            }
            CodeNamespace added = new CodeNamespace(name);
            codeCompileUnit.Namespaces.Add(added);
            return added;
        }

        #region Declarations

        private CodeTypeDeclaration ConvertType(INamedTypeSymbol type)
        {
            CodeTypeDeclaration decl = new CodeTypeDeclaration(type.Name);
            decl.IsClass = type.TypeKind == TypeKind.Class;
            decl.IsInterface = type.TypeKind == TypeKind.Interface;
            decl.IsEnum = type.TypeKind == TypeKind.Enum;
            decl.IsStruct = type.TypeKind == TypeKind.Struct;
            decl.TypeAttributes = type.DeclaredAccessibility == Accessibility.Public ? System.Reflection.TypeAttributes.Public : System.Reflection.TypeAttributes.NotPublic;
            if (decl.IsClass && type.IsAbstract)
            {
                decl.TypeAttributes |= System.Reflection.TypeAttributes.Abstract;
            }
            if (decl.IsClass && type.IsSealed)
            {
                decl.TypeAttributes |= System.Reflection.TypeAttributes.Sealed;
            }
            SyntaxNode syntax = type.DeclaringSyntaxReferences[0].GetSyntax();
            int nameStart = type.Locations[0].SourceSpan.Start;
            decl.IsPartial = syntax.DescendantTokens().Any(t => t.SpanStart < nameStart && string.Equals(t.Text, "partial", StringComparison.OrdinalIgnoreCase));
            if (decl.IsEnum && type.EnumUnderlyingType.SpecialType != SpecialType.System_Int32)
            {
                decl.BaseTypes.Add(TypeRef(type.EnumUnderlyingType));
            }
            else if (type.BaseType != null && type.BaseType.SpecialType == SpecialType.None)
            {
                decl.BaseTypes.Add(TypeRef(type.BaseType));
            }
            foreach (INamedTypeSymbol iface in type.Interfaces)
            {
                decl.BaseTypes.Add(TypeRef(iface));
            }
            AddAttributes(decl.CustomAttributes, type.GetAttributes());

            foreach (ISymbol member in InSourceOrder(type.GetMembers().Cast<ISymbol>().Concat(type.GetTypeMembers())))
            {
                CodeTypeMember converted = ConvertMember(member, decl.IsEnum);
                if (converted != null)
                {
                    converted.Name = member.Name;
                    AddAttributes(converted.CustomAttributes, member.GetAttributes());
                    decl.Members.Add(converted);
                }
            }
            return decl;
        }

        private CodeTypeMember ConvertMember(ISymbol member, bool inEnum)
        {
            IFieldSymbol field = member as IFieldSymbol;
            IPropertySymbol property = member as IPropertySymbol;
            IMethodSymbol method = member as IMethodSymbol;
            if (member is INamedTypeSymbol)
            {
                return ConvertType((INamedTypeSymbol)member);
            }
            if (field != null)
            {
                CodeMemberField codeField = inEnum ? new CodeMemberField() : new CodeMemberField(TypeRef(field.Type), field.Name);
                IFieldInitializerOperation init = FindInitializer(field);
                if (init != null)
                {
                    codeField.InitExpression = inEnum ? new CodePrimitiveExpression(field.ConstantValue) : Expr(init.Value);
                }
                if (!inEnum)
                {
                    codeField.Attributes = Modifiers(field) | (field.IsConst ? MemberAttributes.Const : 0);
                }
                return codeField;
            }
            if (property != null)
            {
                CodeMemberProperty codeProperty = new CodeMemberProperty();
                codeProperty.Type = TypeRef(property.Type);
                codeProperty.Attributes = Modifiers(property);
                AddParameters(codeProperty.Parameters, property.Parameters);
                codeProperty.HasGet = property.GetMethod != null;
                codeProperty.HasSet = property.SetMethod != null;
                if (property.GetMethod != null)
                {
                    codeProperty.GetStatements.AddRange(Body(property.GetMethod));
                }
                if (property.SetMethod != null)
                {
                    codeProperty.SetStatements.AddRange(Body(property.SetMethod));
                }
                return codeProperty;
            }
            if (method == null || (method.MethodKind != MethodKind.Ordinary && method.MethodKind != MethodKind.Constructor && method.MethodKind != MethodKind.StaticConstructor))
            {
                return null;
            }
            CodeMemberMethod codeMethod;
            if (method.MethodKind == MethodKind.StaticConstructor)
            {
                codeMethod = new CodeTypeConstructor();
            }
            else if (method.MethodKind == MethodKind.Constructor)
            {
                codeMethod = new CodeConstructor();
            }
            else
            {
                codeMethod = new CodeMemberMethod();
                codeMethod.ReturnType = TypeRef(method.ReturnType);
            }
            codeMethod.Attributes = Modifiers(method);
            AddParameters(codeMethod.Parameters, method.Parameters);
            codeMethod.Statements.AddRange(Body(method));
            return codeMethod;
        }

        private static MemberAttributes Modifiers(ISymbol member)
        {
            MemberAttributes attributes;
            switch (member.DeclaredAccessibility)
            {
                case Accessibility.Public: attributes = MemberAttributes.Public; break;
                case Accessibility.Protected: attributes = MemberAttributes.Family; break;
                case Accessibility.Internal: attributes = MemberAttributes.Assembly; break;
                case Accessibility.ProtectedOrInternal: attributes = MemberAttributes.FamilyOrAssembly; break;
                case Accessibility.ProtectedAndInternal: attributes = MemberAttributes.FamilyAndAssembly; break;
                default: attributes = MemberAttributes.Private; break;
            }
            if (member.IsStatic)
            {
                attributes |= MemberAttributes.Static;
            }
            if (member.IsAbstract)
            {
                attributes |= MemberAttributes.Abstract;
            }
            else if (member.IsOverride)
            {
                attributes |= MemberAttributes.Override;
            }
            else if (!member.IsVirtual)
            {
                attributes |= MemberAttributes.Final;
            }
            return attributes;
        }

        private void AddParameters(CodeParameterDeclarationExpressionCollection target, IEnumerable<IParameterSymbol> parameters)
        {
            foreach (IParameterSymbol p in parameters)
            {
                CodeParameterDeclarationExpression parameter = new CodeParameterDeclarationExpression(TypeRef(p.Type), p.Name);
                parameter.Direction = p.RefKind == RefKind.Out ? FieldDirection.Out : p.RefKind == RefKind.Ref ? FieldDirection.Ref : FieldDirection.In;
                target.Add(parameter);
            }
        }

        private IFieldInitializerOperation FindInitializer(IFieldSymbol field)
        {
            SyntaxNode syntax = field.DeclaringSyntaxReferences[0].GetSyntax();
            // VB declares the name in a ModifiedIdentifier; its initializer belongs to the parent.
            if (syntax is VB.Syntax.ModifiedIdentifierSyntax)
            {
                syntax = syntax.Parent;
            }
            return syntax.DescendantNodes().Select(n => m_model.GetOperation(n)).OfType<IFieldInitializerOperation>().FirstOrDefault();
        }

        private void AddAttributes(CodeAttributeDeclarationCollection target, IEnumerable<AttributeData> attributes)
        {
            foreach (AttributeData attribute in attributes)
            {
                CodeAttributeDeclaration decl = new CodeAttributeDeclaration(TypeRef(attribute.AttributeClass));
                foreach (TypedConstant arg in attribute.ConstructorArguments)
                {
                    decl.Arguments.Add(new CodeAttributeArgument(Constant(arg)));
                }
                foreach (KeyValuePair<string, TypedConstant> arg in attribute.NamedArguments)
                {
                    decl.Arguments.Add(new CodeAttributeArgument(arg.Key, Constant(arg.Value)));
                }
                target.Add(decl);
            }
        }

        private CodeExpression Constant(TypedConstant constant)
        {
            switch (constant.Kind)
            {
                case TypedConstantKind.Type:
                    return new CodeTypeOfExpression(TypeRef((ITypeSymbol)constant.Value));
                case TypedConstantKind.Array:
                    return new CodeArrayCreateExpression(TypeRef(((IArrayTypeSymbol)constant.Type).ElementType), constant.Values.Select(Constant).ToArray());
                case TypedConstantKind.Enum:
                    foreach (IFieldSymbol f in constant.Type.GetMembers().OfType<IFieldSymbol>())
                    {
                        if (f.HasConstantValue && Equals(f.ConstantValue, constant.Value))
                        {
                            return new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(TypeRef(constant.Type)), f.Name);
                        }
                    }
                    return new CodeCastExpression(TypeRef(constant.Type), new CodePrimitiveExpression(constant.Value));
                default:
                    return new CodePrimitiveExpression(constant.Value);
            }
        }

        /// <summary>
        /// Types declared in the parsed code keep their plain name; all others get their full
        /// name, so C#'s and VB's keywords become the same System type names.
        /// </summary>
        private static CodeTypeReference TypeRef(ITypeSymbol type)
        {
            IArrayTypeSymbol array = type as IArrayTypeSymbol;
            if (array != null)
            {
                return new CodeTypeReference(TypeRef(array.ElementType), array.Rank);
            }
            if (type.SpecialType == SpecialType.System_Void)
            {
                return new CodeTypeReference(typeof(void));
            }
            if (type.TypeKind == TypeKind.Error || type.TypeKind == TypeKind.TypeParameter || type.Locations.Any(l => l.IsInSource))
            {
                return new CodeTypeReference(type.Name);
            }
            string name = type.MetadataName;
            for (INamedTypeSymbol outer = type.ContainingType; outer != null; outer = outer.ContainingType)
            {
                name = outer.MetadataName + "+" + name;
            }
            if (!type.ContainingNamespace.IsGlobalNamespace)
            {
                name = type.ContainingNamespace.ToDisplayString() + "." + name;
            }
            INamedTypeSymbol named = type as INamedTypeSymbol;
            if (named != null && named.IsGenericType)
            {
                return new CodeTypeReference(name, named.TypeArguments.Select(TypeRef).ToArray());
            }
            return new CodeTypeReference(name);
        }

        #endregion

        #region Statements and expressions

        private CodeStatementCollection Body(IMethodSymbol method)
        {
            CodeStatementCollection statements = new CodeStatementCollection();
            if (method.DeclaringSyntaxReferences.Length == 0)
            {
                return statements;
            }
            SyntaxNode syntax = method.DeclaringSyntaxReferences[0].GetSyntax();
            // VB's declaring syntax is the statement line; the body is its enclosing block.
            if (syntax is VB.Syntax.MethodBaseSyntax)
            {
                syntax = syntax.Parent;
            }
            IOperation body = m_model.GetOperation(syntax);
            IMethodBodyBaseOperation methodBody = body as IMethodBodyBaseOperation;
            if (methodBody != null)
            {
                body = (IOperation)methodBody.BlockBody ?? methodBody.ExpressionBody;
            }
            if (body != null)
            {
                AddStatement(statements, body);
            }
            return statements;
        }

        private void AddStatement(CodeStatementCollection statements, IOperation op)
        {
            if (op.IsImplicit && !(op is IBlockOperation))
            {
                return;
            }
            IBlockOperation block = op as IBlockOperation;
            IExpressionStatementOperation expression = op as IExpressionStatementOperation;
            IConditionalOperation condition = op as IConditionalOperation;
            IVariableDeclarationGroupOperation declarations = op as IVariableDeclarationGroupOperation;
            if (block != null)
            {
                foreach (IOperation child in block.Operations)
                {
                    AddStatement(statements, child);
                }
            }
            else if (op is IReturnOperation)
            {
                IOperation value = ((IReturnOperation)op).ReturnedValue;
                statements.Add(value == null ? new CodeMethodReturnStatement() : new CodeMethodReturnStatement(Expr(value)));
            }
            else if (expression != null && expression.Operation is ISimpleAssignmentOperation)
            {
                ISimpleAssignmentOperation assignment = (ISimpleAssignmentOperation)expression.Operation;
                statements.Add(new CodeAssignStatement(Expr(assignment.Target), Expr(assignment.Value)));
            }
            else if (expression != null)
            {
                statements.Add(new CodeExpressionStatement(Expr(expression.Operation)));
            }
            else if (condition != null)
            {
                CodeConditionStatement ifStatement = new CodeConditionStatement(Expr(condition.Condition));
                AddStatement(ifStatement.TrueStatements, condition.WhenTrue);
                if (condition.WhenFalse != null)
                {
                    AddStatement(ifStatement.FalseStatements, condition.WhenFalse);
                }
                statements.Add(ifStatement);
            }
            else if (declarations != null)
            {
                foreach (IVariableDeclaratorOperation declarator in declarations.Declarations.SelectMany(d => d.Declarators))
                {
                    IVariableInitializerOperation init = declarator.GetVariableInitializer();
                    statements.Add(new CodeVariableDeclarationStatement(TypeRef(declarator.Symbol.Type), declarator.Symbol.Name,
                        init == null ? null : Expr(init.Value)));
                }
            }
            else
            {
                // Here loops, throw, try, using and all other unmatched statements become a
                // CodeSnippetStatement holding their source text in the input language, while
                // NRefactory's visitor turns loops, throw and try blocks into CodeDOM statements.
                statements.Add(new CodeSnippetStatement(op.Syntax.ToString()));
            }
        }

        private CodeExpression[] Arguments(IEnumerable<IArgumentOperation> arguments)
        {
            return arguments.Where(a => a.ArgumentKind != ArgumentKind.DefaultValue).Select(a => Expr(a.Value)).ToArray();
        }

        private CodeExpression Target(IOperation instance, ISymbol member)
        {
            return instance != null ? Expr(instance) : new CodeTypeReferenceExpression(TypeRef(member.ContainingType));
        }

        private CodeExpression Expr(IOperation op)
        {
            IConversionOperation conversion = op as IConversionOperation;
            IFieldReferenceOperation field = op as IFieldReferenceOperation;
            IPropertyReferenceOperation property = op as IPropertyReferenceOperation;
            IParameterReferenceOperation parameter = op as IParameterReferenceOperation;
            IInvocationOperation invocation = op as IInvocationOperation;
            IObjectCreationOperation creation = op as IObjectCreationOperation;
            IArrayCreationOperation array = op as IArrayCreationOperation;
            IBinaryOperation binary = op as IBinaryOperation;
            if (conversion != null)
            {
                return conversion.IsImplicit ? Expr(conversion.Operand) : new CodeCastExpression(TypeRef(conversion.Type), Expr(conversion.Operand));
            }
            if (op is IParenthesizedOperation)
            {
                return Expr(((IParenthesizedOperation)op).Operand);
            }
            if (field != null)
            {
                return new CodeFieldReferenceExpression(Target(field.Instance, field.Field), field.Field.Name);
            }
            if (op is ILiteralOperation || op.ConstantValue.HasValue)
            {
                return new CodePrimitiveExpression(op.ConstantValue.Value);
            }
            if (op is IInstanceReferenceOperation)
            {
                string text = op.Syntax.ToString();
                return text == "base" || text == "MyBase" ? (CodeExpression)new CodeBaseReferenceExpression() : new CodeThisReferenceExpression();
            }
            if (property != null && property.Arguments.Length > 0)
            {
                return new CodeIndexerExpression(Target(property.Instance, property.Property), Arguments(property.Arguments));
            }
            if (property != null)
            {
                return new CodePropertyReferenceExpression(Target(property.Instance, property.Property), property.Property.Name);
            }
            if (parameter != null)
            {
                IMethodSymbol owner = parameter.Parameter.ContainingSymbol as IMethodSymbol;
                if (owner != null && owner.MethodKind == MethodKind.PropertySet && parameter.Parameter.Ordinal == owner.Parameters.Length - 1)
                {
                    return new CodePropertySetValueReferenceExpression();
                }
                return new CodeArgumentReferenceExpression(parameter.Parameter.Name);
            }
            if (op is ILocalReferenceOperation)
            {
                return new CodeVariableReferenceExpression(((ILocalReferenceOperation)op).Local.Name);
            }
            if (invocation != null)
            {
                return new CodeMethodInvokeExpression(Target(invocation.Instance, invocation.TargetMethod), invocation.TargetMethod.Name, Arguments(invocation.Arguments));
            }
            if (creation != null)
            {
                return new CodeObjectCreateExpression(TypeRef(creation.Type), Arguments(creation.Arguments));
            }
            if (array != null)
            {
                CodeTypeReference elementType = TypeRef(((IArrayTypeSymbol)array.Type).ElementType);
                if (array.Initializer != null)
                {
                    return new CodeArrayCreateExpression(elementType, array.Initializer.ElementValues.Select(Expr).ToArray());
                }
                return new CodeArrayCreateExpression(elementType, Expr(array.DimensionSizes[0]));
            }
            if (op is ITypeOfOperation)
            {
                return new CodeTypeOfExpression(TypeRef(((ITypeOfOperation)op).TypeOperand));
            }
            if (binary != null && s_binaryOperators.ContainsKey(binary.OperatorKind))
            {
                return new CodeBinaryOperatorExpression(Expr(binary.LeftOperand), s_binaryOperators[binary.OperatorKind], Expr(binary.RightOperand));
            }
            return new CodeSnippetExpression(op.Syntax.ToString());
        }

        private static readonly Dictionary<BinaryOperatorKind, CodeBinaryOperatorType> s_binaryOperators = new Dictionary<BinaryOperatorKind, CodeBinaryOperatorType>
        {
            { BinaryOperatorKind.Add, CodeBinaryOperatorType.Add },
            { BinaryOperatorKind.Subtract, CodeBinaryOperatorType.Subtract },
            { BinaryOperatorKind.Multiply, CodeBinaryOperatorType.Multiply },
            { BinaryOperatorKind.Divide, CodeBinaryOperatorType.Divide },
            { BinaryOperatorKind.Equals, CodeBinaryOperatorType.ValueEquality },
            { BinaryOperatorKind.ObjectValueEquals, CodeBinaryOperatorType.ValueEquality },
            { BinaryOperatorKind.NotEquals, CodeBinaryOperatorType.IdentityInequality },
            { BinaryOperatorKind.LessThan, CodeBinaryOperatorType.LessThan },
            { BinaryOperatorKind.LessThanOrEqual, CodeBinaryOperatorType.LessThanOrEqual },
            { BinaryOperatorKind.GreaterThan, CodeBinaryOperatorType.GreaterThan },
            { BinaryOperatorKind.GreaterThanOrEqual, CodeBinaryOperatorType.GreaterThanOrEqual },
            { BinaryOperatorKind.ConditionalAnd, CodeBinaryOperatorType.BooleanAnd },
            { BinaryOperatorKind.ConditionalOr, CodeBinaryOperatorType.BooleanOr },
        };

        #endregion
    }
}
