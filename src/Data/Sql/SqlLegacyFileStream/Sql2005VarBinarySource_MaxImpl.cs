/*
 * Treats one varbinary(max) or image value, the row of Table where KeyColumn equals Key, as a
 * random-access byte source over a single SqlConnection. Construction opens the connection, checks
 * that the select runs, optionally inserts the row or empties the value, and replaces NULL with
 * 0x. After that, Read pages through the value with substring, Write patches it with .write, and
 * Length queries datalength, each as a separate command. Identifiers are bracket-quoted by
 * QuoteName, and the key always goes as a parameter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Common.Logging;

namespace Common.Data.Sql.SqlLegacyFileStream
{
  /// <summary>
  /// Controls a Sql2005 varbinary(MAX) (or image) field as an IBinarySource
  /// </summary>
  public class Sql2005VarBinarySource_MaxImpl : IBinarySource
  {
    static readonly ILog cLog = LogFactory.GetLogger(typeof(Sql2005VarBinarySource_MaxImpl));
    /// <summary>
    /// Every command of this object runs on this connection; it is opened during construction and
    /// closed only by Close or by a failed first constructor.
    /// </summary>
    SqlConnection mConnection;
    Sql2005VarBinarySource_ConnectionDetails mConnectionDetails;
    string ConnectionString
    { get{return mConnectionDetails.ConnectionString;} set{mConnectionDetails.ConnectionString = value; }}
    string Table
    { get{return mConnectionDetails.Table;} set{mConnectionDetails.Table = value; } }
    string DataColumn
    { get{return mConnectionDetails.DataColumn;} set{mConnectionDetails.DataColumn = value; } }
    string KeyColumn
    { get{return mConnectionDetails.KeyColumn;} set{mConnectionDetails.KeyColumn = value; } }
    string Key
    { get{return mConnectionDetails.Key;} set{mConnectionDetails.Key = value; } }

    /// <summary>
    /// Bit flags combined with |; CommonConstruct tests CreateIfNotExist and ClearSource by
    /// masking.
    /// </summary>
    [Flags]
    public enum SourceOptions
    {
      CreateIfNotExist = 0x1,
      ClearSource = 0x2,
      AppendSource = 0x4,
      ReadSource = 0x8
    }

    public Sql2005VarBinarySource_MaxImpl(
      Sql2005VarBinarySource_ConnectionDetails pConnectionDetails
      )
    {
      mConnectionDetails = pConnectionDetails;
      // The connection is opened in CommonConstruct and is closed by Close, or here when
      // CommonConstruct fails, as the caller then has no object to close.
      mConnection = new SqlConnection(pConnectionDetails.ConnectionString);
      try
      {
        CommonConstruct();
      }
      catch
      {
        mConnection.Close();
        throw;
      }

    }

    /// <summary>
    /// Uses the caller's connection and opens it if needed; unlike the other constructor it leaves
    /// the connection as it is when CommonConstruct throws, and Close later closes it.
    /// </summary>
    public Sql2005VarBinarySource_MaxImpl(
      string pTable, 
      string pDataColumn,
      string pKeyColumn, 
      string pKey, 
      SqlConnection pConnection, 
      SourceOptions pOptions
      )
    {
      mConnectionDetails = new Sql2005VarBinarySource_ConnectionDetails();
      Table = pTable;
      DataColumn = pDataColumn;
      KeyColumn = pKeyColumn;
      Key = pKey;
      mConnectionDetails.SourceOptions = pOptions;
      mConnection = pConnection;
      mConnectionDetails.ConnectionString = pConnection.ConnectionString;
      CommonConstruct();
    }

    /// <summary>
    /// Order matters: the columns are checked before any insert, the row is created before it can
    /// be cleared, and a NULL value is set to the empty, non-NULL 0x so that .write has a value to
    /// update.
    /// </summary>
    private void CommonConstruct()
    {
      if (mConnection.State != ConnectionState.Open)
      {
        mConnection.Open();
      }
      if (!GivenSourceMetadataExists())
      {
        throw new ArgumentException(
          string.Format("Binary metadata for the source (table: {0} data column: {1} key column: {2}) with given parameters does not exist", 
          Table, DataColumn, KeyColumn));
      }


      // The row is inserted before the clear step below, so CreateIfNotExist | ClearSource yields
      // an existing, empty value.
      if ((mConnectionDetails.SourceOptions & SourceOptions.CreateIfNotExist) == SourceOptions.CreateIfNotExist)
      {
        CreateGivenSourceFieldIfNotExist();
      }

      if ( (mConnectionDetails.SourceOptions & SourceOptions.ClearSource) == SourceOptions.ClearSource
        &&
        GivenSourceFieldExists())
      {
        SetBinarySourceTo0x();
      }
      // Runs whatever the options are, so a NULL value, e.g. in a row inserted just above, becomes
      // 0x; an empty value passes the same test and is rewritten unchanged.
      if(GivenSourceFieldExists()
        && BinarySourceIsNull()
        ) {
          SetBinarySourceTo0x();
      }
    }

    /// <summary>
    /// Brackets each dot-separated part, first unquoting parts already in brackets so they are not
    /// quoted twice; e.g. "dbo.[Files]" gives "[dbo].[Files]". A null name stays null.
    /// </summary>
    private static string QuoteName(string pName)
    {
      if (pName == null) { return null; }
      var builder = new SqlCommandBuilder();
      return string.Join(".", pName.Split('.').Select(part =>
        builder.QuoteIdentifier(part.StartsWith("[") && part.EndsWith("]") && part.Length > 1
          ? builder.UnquoteIdentifier(part)
          : part)));
    }

    /// <summary>
    /// True when the select over the given table and columns runs; any error, such as an unknown
    /// column, is logged and reported as false. Rows are not read, so a missing key still gives
    /// true.
    /// </summary>
    private bool GivenSourceMetadataExists()
    {
      bool result = true;
      string commandText = string.Format("select {0} from {1} where {2} = @p_Key", 
        QuoteName(DataColumn), QuoteName(Table), QuoteName(KeyColumn));
      using (var cmd = new SqlCommand(commandText, mConnection))
      {
        try
        {
          cmd.Parameters.AddWithValue("@p_Key", Key);
          using (cmd.ExecuteReader())
          {
            
          }
        }
        catch (Exception exc)
        {
          cLog.Error("Error occured in GivenSourceMetadataExists()", exc);
          result = false;         
        }
      }

      return result;
      
    }

    /// <summary>
    /// True only when a row with Key exists; an error is passed on, so it is never taken for a
    /// missing row.
    /// </summary>
    private bool GivenSourceFieldExists()
    {
      bool result = true;
      string commandText = string.Format("select {0} from {1} where {2} = @p_Key", 
        QuoteName(DataColumn), QuoteName(Table), QuoteName(KeyColumn));
      using (var cmd = new SqlCommand(commandText, mConnection))
      {
        try
        {
          cmd.Parameters.AddWithValue("@p_Key", Key);
          using (var dr = cmd.ExecuteReader())
          {
            result = dr.HasRows;
          }
        }
        catch (Exception exc)
        {
          cLog.Error("Error occured in GivenSourceFieldExists()", exc);
          throw;
        }
      }

      return result;
    }

    /// <summary>
    /// Inserts a row holding only the key; every other column takes its default or NULL.
    /// </summary>
    private void CreateGivenSourceFieldIfNotExist()
    {
      if (!GivenSourceMetadataExists())
      {
        throw new ArgumentException("Binary metadata for the source with given parameters does not exist");
      }
      if (GivenSourceFieldExists()) { return; }
      using (var cmd = mConnection.CreateCommand())
      {
        cmd.CommandText = string.Format("insert into {0}({1}) values(@p_Key)", QuoteName(Table), QuoteName(KeyColumn));
        cmd.Parameters.AddWithValue("@p_Key", Key);
        cmd.ExecuteNonQuery();
      }

    }
    
    private void SetBinarySourceTo0x()
    {
      string commandText =
        string.Format("update {0} set {1} = @p_Data where {2} = @p_Key", QuoteName(Table), QuoteName(DataColumn), QuoteName(KeyColumn));
      using (var cmd = new SqlCommand(commandText, mConnection))
      {
        cmd.Parameters.AddWithValue("@p_Key", Key);
        // An empty array sets the value to 0x, which is not NULL.
        cmd.Parameters.AddWithValue("@p_Data", new byte[0]);
        cmd.ExecuteNonQuery();
      }
    }

    private bool BinarySourceIsNull()
    {
      // GetLength gives 0 both for NULL and for an empty value, so an empty value also counts as
      // null here.
      return GetLength() == 0;
    }
    #region IBinarySource Members

    /// <summary>
    /// Each read runs a query; the length is not cached.
    /// </summary>
    public long Length
    {
      get { return this.GetLength(); }
    }


    private long GetLength()
    {

      using (var cmd = mConnection.CreateCommand())
      {
        var lengthParam = cmd.Parameters.Add("@p_Length", SqlDbType.BigInt);
        lengthParam.Direction = ParameterDirection.Output;
        cmd.CommandText = string.Format("select @p_Length = cast(datalength({0}) as bigint) from {1} where {2} = @p_Key", QuoteName(DataColumn), QuoteName(Table), QuoteName(KeyColumn));
        cmd.Parameters.AddWithValue("@p_Key", Key);
        cmd.ExecuteNonQuery();
        // If no row matches or the value is NULL, the output parameter stays DBNull and 0 is
        // returned.
        return lengthParam.Value == DBNull.Value ? 0 : (long)lengthParam.Value;
      }
    }

    /// <summary>
    /// Reads at most count bytes from pPosition into buffer at offset and returns how many arrived;
    /// e.g. with a 10-byte value, position 8 and count 5 copy 2 bytes. A missing row gives 0.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count, long pPosition)
    {
      byte[] data = ReadStreamBuffer(pPosition, count);
      if (data == null) { return 0; }
      Buffer.BlockCopy(data, 0, buffer, offset, data.Length);

      return data.Length;
    }

    public byte[] ReadStreamBuffer(long pOffset, long pLength)
    {
      string command =
      @"select substring({0}, @p_Offset, @p_Length)
from {1}
where {2} = @p_Key";
      command =
      string.Format(command, QuoteName(DataColumn), QuoteName(Table), QuoteName(KeyColumn));
      byte[] buffer;
      using (var cmd = new SqlCommand(command, mConnection))
      {
        // T-SQL substring counts from 1, so stream position 0 becomes start 1.
        cmd.Parameters.AddWithValue("@p_Offset", pOffset+1);
        cmd.Parameters.AddWithValue("@p_Length", pLength);
        cmd.Parameters.AddWithValue("@p_Key", Key);
        // ExecuteScalar gives null when no row matches, and the cast keeps it null.
        buffer = (byte[])cmd.ExecuteScalar();
      }
      return buffer;
    }

    /// <summary>
    /// The slice actually sent is count bytes starting at offset.
    /// </summary>
    public void Write(byte[] buffer, int offset, int count, long pStreamPosition)
    {
      byte[] writeBuffer = GetWriteBuffer(buffer, count, offset);

      WriteStreamBuffer(writeBuffer, pStreamPosition, count);
    }

    private void WriteStreamBuffer(byte[] pBuffer, long pOffset, long pLength)
    {
      string command =
      @"
update {0}
set {1}.write(@p_Buffer, @p_Offset, @p_Length)
where {2} = @p_Key";
      command =
      string.Format(command, QuoteName(Table), QuoteName(DataColumn), QuoteName(KeyColumn));
      
      using (var cmd = mConnection.CreateCommand())
      {
        cmd.CommandText = command;
        cmd.Parameters.AddWithValue("@p_Buffer", pBuffer);
        // .write takes a zero-based offset, unlike substring, so the stream position goes in
        // unchanged; it replaces pLength bytes starting there with @p_Buffer.
        cmd.Parameters.AddWithValue("@p_Offset", pOffset);
        cmd.Parameters.AddWithValue("@p_Length", pLength);
        cmd.Parameters.AddWithValue("@p_Key", Key);

        cmd.ExecuteNonQuery();

      }
    }

    /// <summary>
    /// Sends the caller's array as it is when count equals its length; otherwise copies count bytes
    /// from offset into a new array, e.g. offset 2 and count 4 of a 10-byte buffer give bytes 2 to
    /// 5.
    /// </summary>
    private static byte[] GetWriteBuffer(byte[] buffer, int count, int offset)
    {
      if (buffer.Length == count)
      {
        return buffer;
      }
      byte[] result = new byte[count];
      Buffer.BlockCopy(buffer, offset, result, 0, count);
      return result;
    }

    #endregion

    #region IClosable Members

    public void Close()
    {
      // This also closes a connection that was handed to the second constructor.
      mConnection.Close();
    }

    #endregion

    #region IBinaryGenerator Members

    public bool Exists()
    {
      // Checks the row, not the value: a row whose data is 0x still exists.
      return this.GivenSourceFieldExists();
    }

    #endregion
  }
}
