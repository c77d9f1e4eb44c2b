using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  /// <summary>
  /// Desfire card access, addressed by application number and file number.
  /// </summary>
  [ComVisible(true)]
  [Guid("5569937F-DE24-40B6-A03D-E92B83D7FF7B")]
  public interface IDesfireStream  : ICardStream{
    
    IDesfireFID ReadDesfireFile(int pDesfireAppNo, int pDesfireFileNo);
    void WriteDesfireFile(byte[] pData, int pDesfireAppNo, int pDesfireFileNo); 
    IDesfireAID ReadDesfireApplication(int pDesfireAppNo); 
    /// <summary>
    /// Grants or withdraws write rights for the listed application indices.
    /// </summary>
    void WritePermission(int [] pDesfireAIDs, bool pWrite);
    /// <summary>
    /// Returns the indices of the applications that currently have write permission.
    /// </summary>
    int [] GetPermission();
    /// <summary>
    /// Set the card type before reading, since the card size depends on it.
    /// </summary>
    void SetSmartCardType(DesfireCardType pDesfireCardType);
    DesfireCardType GetSmartCardType();
    int GetFileSize(int pDesfireAppNo);
    int GetFileID(int pDesfireAppNo);
	}
}
