/*
 * Models the applications and files held on a card in memory. The constructor builds a default
 * layout of three applications with one 1024-byte file each. SetBioscryptLayout replaces that
 * layout with one application and one file whose numbers and size the caller chooses.
 */
namespace Common.IO
{
    public class DesfireSmartCard
    {
        private IDesfireAID[] m_DesfireAIDs;

        public IDesfireAID[] DesfireAIDs
        {
            get { return m_DesfireAIDs; }
            set { m_DesfireAIDs = value; }
        }
    }

    public class DesfireEV1SmartCard : DesfireSmartCard
    {
        private static int cNoOfDesfireAIDs = 3;
        private static int cNoOfDesfireFIDs = 1;
        private static int cFIDDataSize = 1024;
        private static int cCaltetoFirstAID = 16027377;
        
        public DesfireEV1SmartCard()
        {
            DesfireAIDs = new DesfireAID[cNoOfDesfireAIDs];

            for (int i = 0; i < cNoOfDesfireAIDs; i++)
            {
                DesfireAIDs[i] = new DesfireAID();

                // Application numbers run on from cCaltetoFirstAID, so the third entry (i = 2)
                // gets cCaltetoFirstAID + 2.
                DesfireAIDs[i].No = cCaltetoFirstAID + i;

                DesfireAIDs[i].DesfireFIDs = new DesfireFID[cNoOfDesfireFIDs];
                // FileSize matches the length of each file's data buffer, which starts
                // zero-filled.
                DesfireAIDs[i].FileSize = cFIDDataSize;
                for (int j = 0; j < cNoOfDesfireFIDs; j++)
                {
                    DesfireAIDs[i].DesfireFIDs[j] = new DesfireFID();

                    // File numbers start at 1, not 0, while they are reached by zero-based index.
                    DesfireAIDs[i].DesfireFIDs[j].No = j + 1;
                    DesfireAIDs[i].DesfireFIDs[j].Data = new byte[cFIDDataSize];
                }
            }
        }

        public void SetBioscryptLayout(int appId, int fileId, int fileSize)
        {
            // 1 file only for Bioscrypt
            DesfireAIDs = new DesfireAID[1];

            DesfireAIDs[0] = new DesfireAID();

            DesfireAIDs[0].No = appId;

            DesfireAIDs[0].DesfireFIDs = new DesfireFID[1];
            DesfireAIDs[0].FileSize = fileSize;
            // Unlike the default layout, this application starts with write permission already
            // granted.
            DesfireAIDs[0].Permission = true;
            DesfireAIDs[0].DesfireFIDs[0] = new DesfireFID();

            DesfireAIDs[0].DesfireFIDs[0].No = fileId;
            DesfireAIDs[0].DesfireFIDs[0].Data = new byte[fileSize];
        }
    }

    public class DesfireFID : IDesfireFID
    {
        private byte[] m_Data;
        private int m_No;

        public byte[] Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }
        public int No
        {
            get { return m_No; }
            set { m_No = value; }
        }
    }
}
