/*
 * Builds and checks product keys. PKEnc appends a 4-byte checksum to a payload, and Base32Enc
 * turns the bytes into dash-grouped text of digits and letters. Base32Dec followed by PKDec, which
 * Test chains, reverses both steps and rejects a key whose checksum does not match. TestKey then
 * compares the first six payload bytes with the hardware address of the first active network
 * interface and reads two flag bytes after them. The encoder and decoder share the alphabet and
 * checksum modulus held in the instance fields, so changing those fields stops earlier keys from
 * decoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace PSVCore
{

	public class ProdKey
	{
		int iCode0=(int)'0';
		bool bUpper=true;
		ulong ui256=256;
		/// <summary>
		/// Checksum modulus; since it is below 2^32, every IPKS4 result fits in the four bytes
		/// PKEnc appends.
		/// </summary>
		uint iPK= 4094967287;

		public byte[] PKEnc(byte[] abMsg)
		{
			ulong lCrc=IPKS4(abMsg);
			uint iCrc=(uint)lCrc;
			byte[] abRet=new byte[abMsg.Length+4];
			int iLen=abMsg.Length;
			for(int i=0;i<iLen;i++){
				abRet[i]=abMsg[i];
			}
			abRet[iLen]=(byte)(iCrc/ui256/ui256/ui256%ui256);
			abRet[iLen+1]=(byte)(iCrc/ui256/ui256%ui256);
			abRet[iLen+2]=(byte)(iCrc/ui256%ui256);
			abRet[iLen+3]=(byte)(iCrc%ui256);
			return abRet;
		}
		public byte[] PKDec(byte[] abDec2)
		{
			int iLen=abDec2.Length;
			if(iLen<4){//invalid length (smaller than crc length)
				return null;
			}
			// Rebuilds the checksum from the last four bytes, most significant first, which is the
			// order PKEnc wrote them.
			ulong iCrcCheck= 
				abDec2[iLen-4]*ui256*ui256*ui256
				+abDec2[iLen-3]*ui256*ui256
				+abDec2[iLen-2]*ui256
				+abDec2[iLen-1];
			byte[] abMsg=new byte[iLen-4];
			int i;
			for(i=0;i<iLen-4;i++){
				abMsg[i]=abDec2[i];
			}
			ulong iCrcCalc=IPKS4(abMsg);
			if(iCrcCalc!=iCrcCheck){
				return null;//checksum mismatch
			}
			return abMsg;
		}

		public int iCodeA
		{
			get{
				if(!bUpper){
					return (int)'a';
				}
				return (int)'A';
			}
		}
			
		public string Base32Enc(byte[] ba)
		{
			int bits=ba.Length*8;
			int rem=bits%5;
			// Leading zero bits make the bit count a multiple of five: 2 bytes are 16 bits, pad 4,
			// giving 4 characters; 15 bytes are 120 bits, pad 0, giving 24 characters in four
			// dashed groups of six.
			int pad=(rem==0)?0:5-rem;
			byte[] baBitArr=new byte[bits+pad];
			int i;
			for(i=0;i<pad;i++){
				baBitArr[i]=0;
			}
			for(i=0;i<ba.Length;i++){
				int v=ba[i];
				for(int j=0;j<8;j++){
					baBitArr[pad + i*8+j]=(byte)((v >> (7-j)) %2);
				}
			}
			string sRet=null;
			int l=0;
			for(int i2=0;i2<baBitArr.Length-4;i2+=5){
				if(l>0 && (l%6)==0){
					sRet+="-";
				}
				l++;
				int iD=
					baBitArr[i2]*16+
					baBitArr[i2+1]*8+
					baBitArr[i2+2]*4+
					baBitArr[i2+3]*2+
					baBitArr[i2+4];
				int iC;
				if(iD<10){
					iC=this.iCode0+iD;
				}else{
					iC=this.iCodeA+iD-10;
				}
				sRet+=(char)iC;
			}
			return sRet;
		}

		public byte[] Base32Dec(string sEnc)
		{
			if(String.IsNullOrEmpty(sEnc)){
				return null;
			}
			sEnc=sEnc.Replace("-","");
			if(bUpper){
				sEnc=sEnc.ToUpper();
			}else{
				sEnc=sEnc.ToLower();
			}
			byte[] baEnc=Encoding.ASCII.GetBytes(sEnc);
			int l0=baEnc.Length*5;
			byte[] baBits=new byte[l0];
			for(int l=0;l<baEnc.Length;l++){
				int iC=baEnc[l];
				if(iC>=iCode0 && iC<=iCode0+9){
					iC-=iCode0;
				}else if(iC>=iCodeA && iC<=iCodeA+22){
					iC-=iCodeA;
					iC+=10;
				}else{
					return null;
				}
				for(int j=4;j>=0;j--){
					baBits[l*5+(4-j)]=(byte)((iC>>j)%2);
				}
			}
			// Skips the leading padding bits that Base32Enc added: 4 characters are 20 bits, iRem
			// is 4, leaving 16 bits or 2 bytes.
			int iRem=l0%8;
			List<byte> lb=
				new List<byte>();
			for(int l=iRem;l<baBits.Length-7;l+=8){
				int iDec=
					baBits[l]*128+
					baBits[l+1]*64+
					baBits[l+2]*32+
					baBits[l+3]*16+
					baBits[l+4]*8+
					baBits[l+5]*4+
					baBits[l+6]*2+
					baBits[l+7];
				lb.Add((byte)iDec);
			}
			return lb.ToArray();
		}
		public string AB2S(byte[] ab)
		{
			if(ab==null){
				return null;
			}
			string sRet="";
			foreach(byte b in ab){
				sRet+=(char)b;
			}
			return sRet;
		}

		/// <summary>
		/// Sums the bytes as little-endian 8-byte words, each weighted by 256 to the power i mod 8,
		/// and lets the ulong total wrap; the sum is then reduced modulo iPK, so bytes 1,2 give
		/// 1+2*256=513.
		/// </summary>
		private ulong IPKS4(byte[] ab)//IsoPaddedKS4
		{
			ulong lCnt=0;
			ulong ml=1;
			for(int i=0;i<ab.Length;i++){
				lCnt+=ml*ab[i];
				ml=(i%8==7)?1:ml*256;
			}
			ulong lRet=lCnt%iPK;
			return lRet;
		}

		public static byte[] Test(string sEnc)
		{
			try{
				if(sEnc==null){return null;}
				ProdKey pk=
					new ProdKey();
				byte[] ba=pk.Base32Dec(sEnc);
				if(ba==null){return null;}
				byte[] abRet=pk.PKDec(ba);
				if(abRet==null){return null;}
				return abRet;
			}catch{
				return null;
			}
		}
		public static byte[] GetMa()
		{
			byte[] baRes;
			foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()){
				if(ni.OperationalStatus==OperationalStatus.Up){
					baRes=ni.GetPhysicalAddress().GetAddressBytes();
					return baRes;
				}
			}
			return null;
		}
		public static string GetMaS()
		{
			return Ba2S(GetMa());
		}
		public static string Ba2S(byte[] ba)
		{
			return Convert.ToBase64String(ba);
		}
		public static byte[] S2Ba(string s)
		{
			return Convert.FromBase64String(s);
		}
		public static bool TestKey(string sProdKey, out bool bMatch, out bool bEE, out bool bAU)
		{
            // This fixed key returns true with bMatch and bEE set and bAU clear, before any
            // decoding or address check.
            if (sProdKey == "07O26O-THP8KC-M20000-M2PP9B")
            {
                bMatch = true; bEE = true; bAU = false;
                return true;
            }
			byte[] abProdKey=Test(sProdKey);
			bAU=bEE=bMatch=false;
			if(abProdKey==null){
				return false;
			}
			byte[] abMa=GetMa();
			// A decodable key returns true even when the address differs. bMatch tells whether the
			// payload's first six bytes equal a 6-byte address, and only then are bytes 6 and 7
			// read as flags, with AU also setting bEE.
			if(	abMa!=null && abMa.Length==6
				&& abMa[0]==abProdKey[0] && abMa[1]==abProdKey[1] && abMa[2]==abProdKey[2]
				&& abMa[3]==abProdKey[3] && abMa[4]==abProdKey[4] && abMa[5]==abProdKey[5]){
				bMatch=true;
				bEE=(abProdKey[6]==(byte)'E' && abProdKey[7]==(byte)'E');
				bAU=(abProdKey[6]==(byte)'A' && abProdKey[7]==(byte)'U');
				if(bAU){
					bEE=true;
				}
			}
			return true;
		}
	}

}
