using System.IO;



namespace Common.Serialization.Formatter
{
  /// <summary>
  /// Reads and writes objects in one MIME format.
  /// </summary>
  public interface IStreamFormatter
  {
    string MimeType { get; }


    /// <summary>
    /// Use CanRead to choose a formatter before calling Read; pLen is the stream length when it is
    /// known.
    /// </summary>
    bool CanRead(Stream pStream, int? pLen);
    object Read(Stream pStream, int? pLen);

    void Write(Stream pStream, object pObj);

    // Enables duplex streams (i.e. write to local file system, send to remote site)
    void WriteRaw(Stream pStream, byte[] pByteArr);
  }
}
