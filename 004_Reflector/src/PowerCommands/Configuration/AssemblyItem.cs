/*
 * Describes one assembly entry by its file path and the name of the list it belongs to, and both
 * are serialised as XML attributes. A " (Currently Loaded)" marker can be added to a list name,
 * and the ListName getter always strips it back off.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Reflector;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;


namespace Reflector.PowerCommands.Configuration
{
   #region AssemblyItem
   public class AssemblyItem
   {
      #region Fields
      string _listName;
      string _assemblyPath;
      #endregion

      #region Constructors
      public AssemblyItem()
      {
      }

      public AssemblyItem(string listName, string assemblyPath)
      {
         this.ListName = listName;
         this.AssemblyPath = assemblyPath;
      }
      #endregion

      #region methods
      /// <summary>
      /// A null name becomes just the marker, because string concatenation treats null as empty.
      /// </summary>
      public static string AppendCurrentStatus(string listName) {
         listName += " (Currently Loaded)";
         return listName;
      }

      /// <summary>
      /// Cuts the text at the first occurrence of the marker, so "Mine (Currently Loaded)" becomes
      /// "Mine"; null and names without the marker are returned unchanged.
      /// </summary>
      public static string RemoveCurrentStatus(string listName) {
         string returnString = listName;
         if(returnString != null && returnString.IndexOf(" (Currently Loaded)") >= 0) {
            returnString = returnString.Substring(0, returnString.IndexOf(" (Currently Loaded)"));
         }
         return returnString;
      }

      /// <summary>
      /// Entries in the list named "Default" print only the path; any other list prints as
      /// "path|list".
      /// </summary>
      public override string ToString() {
         if(ListName != "Default") {
            return this.AssemblyPath + "|" + ListName;
         }
         return this.AssemblyPath;
      }


      #endregion


      #region properties
      [XmlAttribute("AssemblyPath")]
      public string AssemblyPath {
         get {
            return _assemblyPath;
         }
         set {
            _assemblyPath = value;
         }
      }

      [XmlAttribute("ListName")]
      public string ListName {
         // The stored value keeps any marker, but readers, including the XML serialiser, only ever
         // see the stripped name.
         get {
            return RemoveCurrentStatus(_listName);
         }
         set {
            _listName = value;
         }
      }
      #endregion
   }
   #endregion
}
