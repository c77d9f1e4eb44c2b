/*
 * Holds one card application: its number, its file list and the size given to its files. It also
 * carries two flags that DesfireStream sets and reads: Modified, set when a file is written, and
 * Permission, set when write access is granted.
 */
namespace Common.IO
{
    public class DesfireAID : IDesfireAID
    {
        private IDesfireFID[] m_DesfireFIDs;
        private bool m_Permission;
        private bool m_Modified;
        private int m_No;
        private int m_FileSize;

        public IDesfireFID[] DesfireFIDs
        {
            get { return m_DesfireFIDs; }
            set { m_DesfireFIDs = value ; }
        }
        public bool Permission
        {
            get { return m_Permission ; }
            set { m_Permission = value ; }
        }
        public bool Modified
        {
            get { return m_Modified ; }
            set { m_Modified = value ; }
        }
        public int No
        {
            get { return m_No ; }
            set { m_No = value ; }
        }

        public int FileSize
        {
            get { return m_FileSize ; }
            set { m_FileSize = value ; }
        }
    }
}
