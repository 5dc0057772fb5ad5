/*
 * Wraps a language writer delegate so that begin and end notifications pair up through using
 * blocks. Each Start method, and IlOffset, IlOffsetWeak and DefinitionEndStart, sends the begin
 * call at once and returns a small scope object whose Dispose sends the matching end call with the
 * same argument. Nested using blocks therefore produce end calls in reverse order of the begins,
 * and an exception inside a block still sends the end. AddConstituentExpressionStart and
 * LocalVariableAlias are plain pass-throughs with no end call.
 */
namespace Reflector.Common {
	using System;
	using Reflector.CodeModel;

	internal sealed class LanguageWriterDelegateWrap {
		private readonly ILanguageWriterDelegate _writerDelegate;

		/// <summary>
		/// The delegate is stored as given and shared by every scope this wrapper creates.
		/// </summary>
		public LanguageWriterDelegateWrap(ILanguageWriterDelegate writerDelegate) {
			_writerDelegate = writerDelegate;
		}

		public void AddConstituentExpressionStart(int value) {
			_writerDelegate.AddConstituentExpressionStart(value);
		}

		public IDisposable IlOffset(int offset) {
			_writerDelegate.IlOffset(offset);
			return new IlOffsetScope(_writerDelegate, offset);
		}

		/// <summary>
		/// Weak and normal offsets differ only in the begin call; both scopes close with
		/// IlOffsetEnd for the same offset.
		/// </summary>
		public IDisposable IlOffsetWeak(int offset) {
			_writerDelegate.IlOffsetWeak(offset);
			return new IlOffsetScope(_writerDelegate, offset);
		}

		public void LocalVariableAlias(int index, string alias) {
			_writerDelegate.LocalVariableAlias(index, alias);
		}

		public IDisposable DefinitionEndStart() {
			_writerDelegate.DefinitionEndStart();
			return new DefinitionEndScope(_writerDelegate);
		}

		/// <summary>
		/// The scope keeps the method so that EndAnonymousMethod receives the same declaration that
		/// started it.
		/// </summary>
		public IDisposable StartAnonymousMethod(IMethodDeclaration method) {
			_writerDelegate.StartAnonymousMethod(method);
			return new AnonymousMethodScope(_writerDelegate, method);
		}

		public IDisposable StartEvent(IMethodDeclaration method) {
			_writerDelegate.StartEvent(method);
			return new EventScope(_writerDelegate, method);
		}

		public IDisposable StartField(IFieldDeclaration field) {
			_writerDelegate.StartField(field);
			return new FieldScope(_writerDelegate, field);
		}

		public IDisposable StartInsideFault() {
			_writerDelegate.StartInsideFault();
			return new InsideFaultScope(_writerDelegate);
		}

		public IDisposable StartMethod(IMethodDeclaration method) {
			_writerDelegate.StartMethod(method);
			return new MethodScope(_writerDelegate, method);
		}

		/// <summary>
		/// Properties, like events, take an IMethodDeclaration rather than a property declaration,
		/// and the same object is passed back to EndProperty.
		/// </summary>
		public IDisposable StartProperty(IMethodDeclaration method) {
			_writerDelegate.StartProperty(method);
			return new PropertyScope(_writerDelegate, method);
		}

		public IDisposable StartType(ITypeDeclaration type) {
			_writerDelegate.StartType(type);
			return new TypeScope(_writerDelegate, type);
		}

		/// <summary>
		/// Each scope class holds only the delegate and the begin argument. Dispose has no
		/// once-only guard, so every call sends one more end notification; a scope should be
		/// disposed exactly once.
		/// </summary>
		private class TypeScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;
			private readonly ITypeDeclaration type;

			public TypeScope(ILanguageWriterDelegate writerDelegate, ITypeDeclaration type) {
				this.writerDelegate = writerDelegate;
				this.type = type;
			}

			public void Dispose() {
				writerDelegate.EndType(type);
			}
		}

		private class MethodScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;
			private readonly IMethodDeclaration method;

			public MethodScope(ILanguageWriterDelegate writerDelegate, IMethodDeclaration method) {
				this.writerDelegate = writerDelegate;
				this.method = method;
			}

			public void Dispose() {
				writerDelegate.EndMethod(method);
			}
		}

		private class InsideFaultScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;

			public InsideFaultScope(ILanguageWriterDelegate writerDelegate) {
				this.writerDelegate = writerDelegate;
			}

			public void Dispose() {
				writerDelegate.EndInsideFault();
			}
		}

		private class AnonymousMethodScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;
			private readonly IMethodDeclaration method;

			public AnonymousMethodScope(ILanguageWriterDelegate writerDelegate, IMethodDeclaration method) {
				this.writerDelegate = writerDelegate;
				this.method = method;
			}

			public void Dispose() {
				writerDelegate.EndAnonymousMethod(method);
			}
		}

		private class PropertyScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;
			private readonly IMethodDeclaration method;

			public PropertyScope(ILanguageWriterDelegate writerDelegate, IMethodDeclaration method) {
				this.writerDelegate = writerDelegate;
				this.method = method;
			}

			public void Dispose() {
				writerDelegate.EndProperty(method);
			}
		}

		private class EventScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;
			private readonly IMethodDeclaration method;

			public EventScope(ILanguageWriterDelegate writerDelegate, IMethodDeclaration method) {
				this.writerDelegate = writerDelegate;
				this.method = method;
			}

			public void Dispose() {
				writerDelegate.EndEvent(method);
			}
		}

		private class FieldScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;
			private readonly IFieldDeclaration field;

			public FieldScope(ILanguageWriterDelegate writerDelegate, IFieldDeclaration field) {
				this.writerDelegate = writerDelegate;
				this.field = field;
			}

			public void Dispose() {
				writerDelegate.EndField(field);
			}
		}

		/// <summary>
		/// Holds the offset by value, so the end call carries exactly the offset given to the begin
		/// call.
		/// </summary>
		private class IlOffsetScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;
			private readonly int offset;

			public IlOffsetScope(ILanguageWriterDelegate writerDelegate, int offset) {
				this.writerDelegate = writerDelegate;
				this.offset = offset;
			}

			public void Dispose() {
				writerDelegate.IlOffsetEnd(offset);
			}
		}

		/// <summary>
		/// DefinitionEndStart pairs with DefinitionEndEnd, which takes no argument.
		/// </summary>
		private class DefinitionEndScope : IDisposable {
			private readonly ILanguageWriterDelegate writerDelegate;

			public DefinitionEndScope(ILanguageWriterDelegate writerDelegate) {
				this.writerDelegate = writerDelegate;
			}

			public void Dispose() {
				writerDelegate.DefinitionEndEnd();
			}
		}
	}
}
