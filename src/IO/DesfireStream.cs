/*
 * Exposes the in-memory card model through the Stream API and through card-specific calls.
 * SetSmartCardType creates the model that every other member reads, so it has to be called first.
 * Read and Write reuse the Stream offset and count arguments as application and file indices, not
 * byte positions. Writes mark the application Modified, which GetAvailableDesfireAIDs uses to
 * report what changed. Permission flags are set by array index and read back as indices.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace Common.IO
{
    [Serializable,
    ComVisible(true),
    Guid("5569937F-DE24-40B6-A03D-E92B83D7FF7D")]
    public class DesfireStream : Stream, IDesfireStream, ICardStream
    {
        private DesfireSmartCard m_DesfireSmartCard;
        private DesfireCardType m_CardType;

        public DesfireStream()
        {
        }

        public void SetSmartCardType(DesfireCardType pDesfireCardType)
        {
            // Any card type value produces the same default layout; the type is only stored so
            // GetSmartCardType can return it.
            m_DesfireSmartCard = new DesfireEV1SmartCard();
            m_CardType = pDesfireCardType;
        }

        public DesfireCardType GetSmartCardType()
        {
            return m_CardType;
        }

        public override bool  CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }

        public override long Length
        {
            // Counts applications, not bytes: three for the default layout and one after
            // SetBioscryptApplications.
            get { return m_DesfireSmartCard.DesfireAIDs.Length; }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override int Read(byte[] pData, int pApplicationNo, int pFileNo)
        {
            // Copies the whole file, so pData must be at least as long as the stored data or
            // Array.Copy throws.
            Array.Copy(m_DesfireSmartCard.DesfireAIDs[pApplicationNo].DesfireFIDs[pFileNo].Data, pData, m_DesfireSmartCard.DesfireAIDs[pApplicationNo].DesfireFIDs[pFileNo].Data.Length);
            return m_DesfireSmartCard.DesfireAIDs[pApplicationNo].DesfireFIDs[pFileNo].Data.Length;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] pData, int pApplicationNo, int pFileNo)
        {
            // Stores the caller's array itself, so later changes to pData appear in the card model
            // and the file's length becomes pData's length.
            m_DesfireSmartCard.DesfireAIDs[pApplicationNo].DesfireFIDs[pFileNo].Data = pData;
            m_DesfireSmartCard.DesfireAIDs[pApplicationNo].Modified = true;
        }

        public IDesfireAID[] GetAvailableDesfireAIDs()
        {
            var lAIDs = new List<IDesfireAID>();

            for (int i = 0; i < m_DesfireSmartCard.DesfireAIDs.Length; i++)
            {
                // Only applications that have been written since the layout was built are
                // returned.
                if (m_DesfireSmartCard.DesfireAIDs[i].Modified)
                {
                    lAIDs.Add(m_DesfireSmartCard.DesfireAIDs[i]);
                }
            }

            return lAIDs.ToArray();
        }

        public void WriteDesfireFile(byte[] pData, int pDesfireAppNo, int pDesfireFileNo)
        {
            m_DesfireSmartCard.DesfireAIDs[pDesfireAppNo].DesfireFIDs[pDesfireFileNo].Data = pData;
            m_DesfireSmartCard.DesfireAIDs[pDesfireAppNo].Modified = true;
        }

        public IDesfireFID ReadDesfireFile(int pDesfireAppNo, int pDesfireFileNo)
        {
            return m_DesfireSmartCard.DesfireAIDs[pDesfireAppNo].DesfireFIDs[pDesfireFileNo];
        }

        public IDesfireAID ReadDesfireApplication(int pDesfireAppNo)
        {
            return m_DesfireSmartCard.DesfireAIDs[pDesfireAppNo];
        }

        public void WritePermission(int[] pDesfireAIDs, bool pWrite)
        {
            for (int i = 0; i < pDesfireAIDs.Length; i++)
            {
                // Negative entries are skipped. Other values are array indices, not application
                // numbers, and one past the end throws.
                if (pDesfireAIDs[i] >= 0)
                {
                    m_DesfireSmartCard.DesfireAIDs[pDesfireAIDs[i]].Permission = pWrite;
                }
            }
        }
        public int[] GetPermission()
        {
            var lAIDs = new List<int>();

            for (int i = 0; i < m_DesfireSmartCard.DesfireAIDs.Length; i++)
            {
                if (m_DesfireSmartCard.DesfireAIDs[i].Permission)
                {
                    // Adds positions in the array, matching the indices WritePermission takes.
                    lAIDs.Add(i);
                }
            }

            return lAIDs.ToArray();
        }

        public int GetFileSize(int pDesfireAppNo)
        {
            return m_DesfireSmartCard.DesfireAIDs[pDesfireAppNo].FileSize;
        }

        public int GetFileID(int pDesfireAppNo)
        {
            // Uses the first file of the application, which is the only file in both layouts.
            return ReadDesfireFile(pDesfireAppNo, 0).No;
        }

        public void SetBioscryptApplications(int appId, int fileId, int fileSize)
        {
            // The cast succeeds because SetSmartCardType always creates a DesfireEV1SmartCard.
            DesfireEV1SmartCard lDesfireEV1SmartCard = m_DesfireSmartCard as DesfireEV1SmartCard;
            
            lDesfireEV1SmartCard.SetBioscryptLayout(appId, fileId, fileSize);
        }
    }
}
