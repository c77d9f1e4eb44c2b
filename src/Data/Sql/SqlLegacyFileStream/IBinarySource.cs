using System;



namespace Common.Data.Sql.SqlLegacyFileStream
{
  /// <summary>
  /// Represents a source of binary data.
  /// </summary>
  /// <remarks>
  /// <para>
  /// All implementations are assumed to be writeable.  Not all
  /// implementations assume resizability, thus writes beyond the end
  /// of an implementation may not enlarge that implementation.
  /// </para>
  /// </remarks>
  public interface IBinarySource
  {
    /// <returns>
    /// The number of bytes in this binary source.
    /// </returns>
    long Length { get; }


    /// <summary>
    /// Reads up to <paramref name="count"/> from this source
    /// starting at the location denoted by <paramref name="pStreamPosition"/>
    /// and gathering them to continguous memory at <paramref name="buffer"/>
    /// at position <paramref name="offset"/>.
    /// </summary>
    /// <param name="buffer">Array to gather bytes of data from this source into.</param>
    /// <param name="offset">Position in <paramref name="buffer"/> to gather bytes into.</param>
    /// <param name="count">Number of bytes to read starting from <paramref name="pStreamPosition"/> of this source.</param>
    /// <param name="pStreamPosition">Position to begin reading from.</param>
    /// <returns>
    /// The number of bytes actually read.  Typically, and only when end-of-source is reached, will this be less than <paramref name="count"/>.
    /// </returns>
    int Read(byte[] buffer, int offset, int count, long pStreamPosition);

    /// <summary>
    /// Writes
    /// </summary>
    void Write(byte[] buffer, int offset, int count, long pStreamPosition);


    /// <summary>
    /// Releases the source; whether later reads or writes still work is up to the implementation.
    /// </summary>
    void Close();
    /// <summary>
    /// Checks that the underlying data is present before it is read.
    /// </summary>
    bool Exists();
  }
}
