namespace PSVCore
{
    /// <summary>
    /// DES with the program's own key (Crypto.deskey) and IV, for texts sent base64-encoded.
    /// </summary>
    public class DesUtil
    {
        public string Dec_B64(string stringToDecrypt)
        {
            return Crypto.DES_B64_Dec(stringToDecrypt, Crypto.deskey);
        }
    }
}
