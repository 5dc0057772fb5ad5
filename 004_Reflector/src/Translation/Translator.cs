namespace Reflector.Translation
{
	using Reflector.CodeModel;
	using Reflector.Cloning;

	/// <summary>
	/// The ITranslator that TranslatorManager hands out. Every call works on a copy, so the loaded
	/// model keeps its IL. In the copy each method body is rebuilt from IL into statements by a
	/// Translater and then, unless optimizing is off, reshaped by the optimizer pipeline.
	/// </summary>
	internal sealed class Translator : ITranslator
	{
		private readonly TranslateConfig config;
		private readonly bool optimize;
		private readonly bool documentation;

		public Translator(TranslateConfig config, bool optimize, bool documentation)
		{
			this.config = config;
			this.optimize = optimize;
			this.documentation = documentation;
		}

		public IAssembly TranslateAssembly(IAssembly value, bool moduleList)
		{
			IAssembly assembly = this.Cloner(moduleList, false).VisitAssembly(value);
			return this.optimize ? new OptimizerPipeline(this.config).VisitAssembly(assembly) : assembly;
		}

		public IAssemblyReference TranslateAssemblyReference(IAssemblyReference value)
		{
			return this.Cloner(false, false).VisitAssemblyReference(value);
		}

		public IEventDeclaration TranslateEventDeclaration(IEventDeclaration value)
		{
			IEventDeclaration declaration = this.Cloner(false, true).VisitEventDeclaration(value);
			declaration.AddMethod = this.TranslateAccessor(declaration.AddMethod);
			declaration.RemoveMethod = this.TranslateAccessor(declaration.RemoveMethod);
			declaration.InvokeMethod = this.TranslateAccessor(declaration.InvokeMethod);
			return this.optimize ? new OptimizerPipeline(this.config).VisitEventDeclaration(declaration) : declaration;
		}

		public IFieldDeclaration TranslateFieldDeclaration(IFieldDeclaration value)
		{
			IFieldDeclaration declaration = this.Cloner(false, false).VisitFieldDeclaration(value);
			return this.optimize ? new OptimizerPipeline(this.config).VisitFieldDeclaration(declaration) : declaration;
		}

		public IMethodDeclaration TranslateMethodDeclaration(IMethodDeclaration value)
		{
			return this.TranslateBody(this.Cloner(false, true).VisitMethodDeclaration(value));
		}

		public IModule TranslateModule(IModule value, bool typeDeclarationList)
		{
			IModule module = new MemoryModelCloner(false, typeDeclarationList, false, false, this.documentation).VisitModule(value);
			return this.optimize ? new OptimizerPipeline(this.config).VisitModule(module) : module;
		}

		public IModuleReference TranslateModuleReference(IModuleReference value)
		{
			return this.Cloner(false, false).VisitModuleReference(value);
		}

		public INamespace TranslateNamespace(INamespace value, bool memberDeclarationList)
		{
			INamespace declaration = new MemoryModelCloner(false, false, memberDeclarationList, false, this.documentation).VisitNamespace(value);
			return this.optimize ? new OptimizerPipeline(this.config).VisitNamespace(declaration) : declaration;
		}

		public IPropertyDeclaration TranslatePropertyDeclaration(IPropertyDeclaration value)
		{
			IPropertyDeclaration declaration = this.Cloner(false, true).VisitPropertyDeclaration(value);
			declaration.GetMethod = this.TranslateAccessor(declaration.GetMethod);
			declaration.SetMethod = this.TranslateAccessor(declaration.SetMethod);
			return this.optimize ? new OptimizerPipeline(this.config).VisitPropertyDeclaration(declaration) : declaration;
		}

		/// <summary>
		/// Nested types come along with the member list. Method bodies are translated before the
		/// type passes run, which look for compiler-generated code in the bodies.
		/// </summary>
		public ITypeDeclaration TranslateTypeDeclaration(ITypeDeclaration value, bool memberDeclarationList, bool methodDeclarationBody)
		{
			bool bodies = memberDeclarationList && methodDeclarationBody;
			ITypeDeclaration declaration = new MemoryModelCloner(false, memberDeclarationList, memberDeclarationList, bodies, this.documentation).VisitTypeDeclaration(value);
			if (bodies)
			{
				this.TranslateBodies(declaration);
			}
			return this.optimize ? new OptimizerPipeline(this.config).VisitTypeDeclaration(declaration) : declaration;
		}

		private MemoryModelCloner Cloner(bool modules, bool methodBodies)
		{
			return new MemoryModelCloner(modules, false, false, methodBodies, this.documentation);
		}

		private void TranslateBodies(ITypeDeclaration type)
		{
			for (int i = 0; i < type.Methods.Count; i++)
			{
				type.Methods[i] = this.TranslateBody(type.Methods[i]);
			}
			foreach (ITypeDeclaration nestedType in type.NestedTypes)
			{
				this.TranslateBodies(nestedType);
			}
		}

		private IMethodReference TranslateAccessor(IMethodReference value)
		{
			IMethodDeclaration method = value as IMethodDeclaration;
			return (method == null) ? value : this.TranslateBody(method);
		}

		/// <summary>
		/// A body the Translater leaves as IL (abstract, native, runtime or imported methods) is
		/// kept as it is and not optimized.
		/// </summary>
		private IMethodDeclaration TranslateBody(IMethodDeclaration method)
		{
			IMethodBody body = method.Body as IMethodBody;
			if (body != null)
			{
				new Translater(this.config).TranslateMethodDeclaration(method, body);
				if (this.optimize && (method.Body is IBlockStatement))
				{
					return new OptimizerPipeline(this.config).VisitMethodDeclaration(method);
				}
			}
			return method;
		}
	}
}
