/*
 * Holds what identifies one binary value (table, data column, key column and key), plus the
 * connection string and SourceOptions, in a form the serializers can carry. The four identifying
 * properties forward to the nested SourceDetails object, so SourceDetails must stay non-null. Both
 * constructors create it before setting anything else.
 */
using System;
using System.Xml.Serialization;
using Common.Data.Sql.SqlLegacyFileStream;


namespace Common.Data.Sql
{
  [Serializable]
  public class Sql2005VarBinarySource_ConnectionDetails
  {
    public Sql2005VarBinarySource_ConnectionDetails(
      string pTable,
      string pDataColumn,
      string pKeyColumn,
      string pKey,
      string pConnectionString,
      Sql2005VarBinarySource_MaxImpl.SourceOptions pOptions
      )
    {
      SourceDetails = new Sql2005VarBinarySource_SourceDetails();
      Table = pTable;
      DataColumn = pDataColumn;
      KeyColumn = pKeyColumn;
      Key = pKey;
      ConnectionString = pConnectionString;
      SourceOptions = pOptions;
    }

    /// <summary>
    /// Needed by XmlSerializer, which creates the object empty and then sets its properties.
    /// </summary>
    public Sql2005VarBinarySource_ConnectionDetails()
    {
      SourceDetails = new Sql2005VarBinarySource_SourceDetails();
    }

    public Sql2005VarBinarySource_SourceDetails SourceDetails
    {get;set;}
    public string Table 
	  { 
      get { return SourceDetails.Table; }
      set { SourceDetails.Table = value; }
	  }
    public string DataColumn 
	  { 
      get{return SourceDetails.DataColumn;}
      set { SourceDetails.DataColumn = value; }
	  }
    public string KeyColumn 
	  { 
      get{return SourceDetails.KeyColumn;}
      set { SourceDetails.KeyColumn = value; }
    }

    public string Key 
	  { 
      get{return SourceDetails.Key;}
      set { SourceDetails.Key = value; }
	  }

    /// <summary>
    /// Only XmlSerializer output leaves out the connection string; [Serializable] formatters still
    /// write its backing field.
    /// </summary>
    [XmlIgnore()]
    public string ConnectionString 
	  {
      get;set;
	  }

    public Sql2005VarBinarySource_MaxImpl.SourceOptions SourceOptions
    { get; set; }


    [Serializable]
    public class Sql2005VarBinarySource_SourceDetails
    {
      public string Table { get; set; }
      public string DataColumn { get; set; }
      public string KeyColumn { get; set; }
      public string Key { get; set; }
    }

  }
}
