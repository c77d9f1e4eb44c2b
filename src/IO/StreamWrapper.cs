/*
 * Exposes a .NET Stream through the COM IStream interface, using a new MemoryStream when none is
 * given. Read, Write, Seek and Commit pass straight to the wrapped stream and report counts or
 * positions through optional out pointers. Dispose releases the stream once and clears the field,
 * so a second call does nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Common.IO
{
	/// <summary>
	/// Wrap a managed stream in a COM Stream
	/// </summary>
	[Serializable]
	public class StreamWrapper : IStream, IDisposable
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="StreamWrapper"/> class.
		/// </summary>
		public StreamWrapper()
			: this(new MemoryStream())
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StreamWrapper"/> class.
		/// </summary>
		/// <param name="stream">The stream.</param>
		public StreamWrapper(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			mStream = stream;
		}

		#region IStream Members

		void IStream.Clone(out IStream ppstm)
		{
			throw new NotImplementedException();
		}

		void IStream.Commit(int grfCommitFlags)
		{
			mStream.Flush();
		}

		void IStream.CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			throw new NotImplementedException();
		}

		void IStream.LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotImplementedException();
		}

		void IStream.Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			// Stream.Read may return fewer than cb bytes, or zero at the end of the stream, and
			// that actual count is what goes back to the caller.
			int count = mStream.Read(pv, 0, cb);

			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, count);
		}

		void IStream.Revert()
		{
			throw new NotImplementedException();
		}

		void IStream.Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			// The COM origin values 0, 1 and 2 (set, current, end) match SeekOrigin Begin, Current
			// and End, so a plain cast converts them.
			long pos = mStream.Seek(dlibMove, (System.IO.SeekOrigin)dwOrigin);

			if (plibNewPosition != IntPtr.Zero)
				Marshal.WriteInt64(plibNewPosition, pos);
		}

		void IStream.SetSize(long libNewSize)
		{
			throw new NotImplementedException();
		}

		void IStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
		{
			// cbSize comes from the stream's Length, which throws for streams that cannot seek.
			pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG()
			{
				cbSize = mStream.Length,
				clsid = Guid.Empty
			};
		}

		void IStream.UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotImplementedException();
		}

		void IStream.Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			mStream.Write(pv, 0, cb);

			// Stream.Write either writes all cb bytes or throws, so cb is the count reported back.
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt32(pcbWritten, cb);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			if (mStream != null)
			{
				mStream.Dispose();
				mStream = null;
			}
		}

		#endregion

		/// <summary>
		/// The underling stream object
		/// </summary>
		private Stream mStream;
	}
}
