/*
 * Holds three unrelated types. The first is a code-model node for an anonymous delegate, with
 * value equality and text rendering. The second is an exception derived from ZipException. The
 * third is a saved-query record that round-trips through a pipe-separated settings string and
 * derives its DLL path from its folder and name on first read, creating the folder then.
 */
using System;
using System.IO;

using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class AnonymousMethodExpression : Expression, IAnonymousMethodExpression
	{
		private IType delegateType;
		private IParameterDeclarationCollection parameters;
		private IMethodReturnType returnType;
		private IBlockStatement body;
		private IMethodDeclaration capturedMethodDeclaration;
		
		/// <summary>
		/// Matches on parameter count, each positional parameter type, return type and body;
		/// parameter names, delegate type and captured declaration are ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (this == obj) return true;
			IAnonymousMethodExpression item = obj as IAnonymousMethodExpression;
			if (item != null)
			{
				if (this.Parameters.Count != item.Parameters.Count) return false;
				for (int i = 0; i < this.Parameters.Count; i++)
				{
					if (!this.Parameters[i].ParameterType.Equals(item.Parameters[i].ParameterType)) return false;
				}
				if (!this.ReturnType.Equals(item.ReturnType)) return false;
				if (!this.Body.Equals(item.Body)) return false;
				return true;
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			return this.DelegateType.GetHashCode();
		}

		/// <summary>
		/// Parameters of types int and string give "delegate(int, string) " followed by the body's
		/// text; parameter names and the return type are left out.
		/// </summary>
		public override string ToString()
		{
			using (System.IO.StringWriter writer = new System.IO.StringWriter())
			{
				writer.Write("delegate");
				writer.Write("(");
				IParameterDeclarationCollection parameters = this.Parameters;
				for (int i = 0; i < parameters.Count; i++)
				{
					if (i != 0) writer.Write(", ");
					writer.Write(parameters[i].ParameterType.ToString());
				}
				writer.Write(")");
				writer.Write(" ");
				writer.Write(this.Body.ToString());
				return writer.ToString();
			}
		}

		public IBlockStatement Body
		{
			get { return this.body; }
			set { this.body = value; }
		}

		public IMethodDeclaration CapturedMethodDeclaration
		{
			get { return this.capturedMethodDeclaration; }
			set { this.capturedMethodDeclaration = value; }
		}
		
		public IType DelegateType
		{
			get { return this.delegateType; }
			set { this.delegateType = value; }
		}

		/// <summary>
		/// Created on first read so Equals and ToString always see a collection, empty when there
		/// are no parameters.
		/// </summary>
		public IParameterDeclarationCollection Parameters
		{
			get
			{
				if (this.parameters == null)
				{
					this.parameters = new ParameterDeclarationCollection();
				}
				return this.parameters;
			}
		}

		public IMethodReturnType ReturnType 
		{
			get { return this.returnType; }
			set { this.returnType = value; }
		}
		
		/// <summary>
		/// A fixed negative value; DelegateCreateExpression treats a negative target offset as
		/// unusable and falls back to its base offset.
		/// </summary>
		public override int StartIlOffset
		{
			get 
			{ 
				return -2; 
			}
		}
	}
}

namespace Ionic.Zip
{
	[Serializable]
	[System.Runtime.InteropServices.GuidAttribute("ebc25cf6-9120-4283-b972-0e5520d0000A")]
	public class BadReadException : ZipException
	{
		public BadReadException()
		{
		}
		
		/// <summary>
		/// Used when the exception is deserialized; every constructor here only forwards to
		/// ZipException.
		/// </summary>
		protected BadReadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}

		public BadReadException(string p0) : base(p0)
		{
		}
	}
}

namespace Reflector.PowerCommands.Configuration.Query
{
	public class ReflectorQuery : System.IComparable<Reflector.PowerCommands.Configuration.Query.ReflectorQuery>
	{
		public static readonly System.Collections.Generic.List<string> KnownQueryNames;
		
		private string m_DllPath;
		private string m_Index;
		private string m_Name;
		private string m_Location;
		private string m_QueryType;
		private string m_OutputType;
		private string m_ShowOnMenu;
		private string m_SourceCode;

		static ReflectorQuery()
		{
			System.Collections.Generic.List<string> names = KnownQueryNames = new System.Collections.Generic.List<string>();
			names.Add("Temp");
		}

		/// <summary>
		/// ShowOnMenu is stored as "False" so ShowOnMenuAsBool can parse it; DllPath stays null
		/// until its first read.
		/// </summary>
		public ReflectorQuery()
		{
			this.Name = "New Query";
			this.Index = "-1";
			this.Location = System.IO.Path.Combine(
				System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
				"Reflector"),
				"Queries");
			this.OutputType = "Output Window";
			this.QueryType = "Assembly Manager";
			this.ShowOnMenu = (false).ToString();
		}

		/// <summary>
		/// The setting needs at least five pipe-separated parts or Populate throws.
		/// </summary>
		public ReflectorQuery(string index, string setting)
		{
			this.Index = index;
			this.Populate(setting);
		}
		
		/// <summary>
		/// Orders queries by Name with a culture-sensitive string comparison.
		/// </summary>
		public int CompareTo(ReflectorQuery other)
		{
			return this.Name.CompareTo(other.Name);
		}

		/// <summary>
		/// Location "D:\Q" and name "New Query" give "D:\Q\New_Query.dll"; the folder is created as
		/// a side effect.
		/// </summary>
		public static string CreateDllPath(string location, string name)
		{
			string path = System.IO.Path.Combine(location, name.Replace(" ", "_")) + ".dll";
			ReflectorQuery.EnsureDirectoryExists(path);
			return path;
		}

		public override int GetHashCode()
		{
			return this.Name.GetHashCode();
		}

		/// <summary>
		/// Writes the fields in the order Populate reads them back; Index, Location and SourceCode
		/// are not stored.
		/// </summary>
		public string GetSettingValue()
		{
			return this.DllPath + "|" + this.Name + "|" + this.QueryType + "|" + this.OutputType + "|" + this.ShowOnMenu;
		}

		private static void EnsureDirectoryExists(string path)
		{
			if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(path)))
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			}
		}

		/// <summary>
		/// Parts are read by position, so a field containing '|' shifts every later one; Location
		/// comes from the DLL path, e.g. "D:\Q\A.dll" gives "D:\Q".
		/// </summary>
		public void Populate(string setting)
		{
			string[] parts = setting.Split(new char[] { '|' });

			this.DllPath = parts[0];
			this.Name = parts[1];
			this.QueryType = parts[2];
			this.OutputType = parts[3];
			this.ShowOnMenu = parts[4];
			this.Location = System.IO.Path.GetDirectoryName(this.DllPath);

		}

		public override string ToString()
		{
			return Name;
		}
		
		/// <summary>
		/// Cached on first read, so later changes to Location or Name do not alter a path already
		/// built.
		/// </summary>
		public string DllPath
		{
			get
			{
				if (this.m_DllPath == null)
				{
					this.m_DllPath = ReflectorQuery.CreateDllPath(this.Location, this.Name);
				}
				return m_DllPath;
			}
			set { this.m_DllPath = value; }
		}


		public string Index
		{
			get { return this.m_Index; }
			set { this.m_Index = value; }
		}

		/// <summary>
		/// Throws for an Index that is not a whole number.
		/// </summary>
		public int IndexAsInt32
		{
			get { return int.Parse(this.Index); }
			set { this.Index = value.ToString(); }
		}

		public string Location
		{
			get { return this.m_Location; }
			set { this.m_Location = value; }
		}

		public string Name
		{
			get { return this.m_Name; }
			set { this.m_Name = value; }
		}

		public string OutputType
		{
			get { return this.m_OutputType; }
			set { this.m_OutputType = value; }
		}

		public string QueryType
		{
			get { return this.m_QueryType; }
			set { this.m_QueryType = value; }
		}

		public string ShowOnMenu
		{
			get { return this.m_ShowOnMenu; }
			set { this.m_ShowOnMenu = value; }
		}

		/// <summary>
		/// Reading throws when ShowOnMenu holds text that bool.Parse rejects.
		/// </summary>
		public bool ShowOnMenuAsBool
		{
			get { return bool.Parse(this.ShowOnMenu); }
			set { this.ShowOnMenu = value.ToString(); }
		}

		public string SourceCode
		{
			get { return this.m_SourceCode; }
			set { this.m_SourceCode = value; }
		}
	}
}
