/*
 * A COM-visible Mifare card stream that addresses data by sector and block: it reads or writes
 * blocks, reads sectors, sets write permission for listed sectors and sets the card type.
 */
using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  [ComVisible(true)]
  [Guid("E607C512-A6D4-4c4d-BC68-9C619A618063")]
  public interface IMifareStream : ICardStream{
    IBlock ReadBlock(int pSectorNo, int pBlockNo);

    void WriteBlock(byte[] pData, int pSectorNo, int pBlockNo);
    ISector ReadSector(int pSectorNo);    
    void WritePermission(int[] pSectors, bool pWrite);
    int[] GetPermission();
    void SetSmartCardType(MifareCardType pMifareCardType);
    MifareCardType GetSmartCardType();
  }
}
