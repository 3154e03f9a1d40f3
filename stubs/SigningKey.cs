// Stand-in for the maker's release key: the public half of a key made once for the stand-in release
// server (stubs/server), which holds its private half. Stand-in and test builds compile this file in
// place of src/SigningKey.cs.
internal static class SigningKey
{
    public const string Xml = "<RSAKeyValue><Modulus>tSICO8kpqU6BkBrz4ZsxlOhmesz17sJm/orH6yl4fWH1LHJuPGbAKQU/mon7wFvbpTEPtISbWrXSOIf3KAub4vIj86ULrUOVn8hjLdUEyfYZo3BFxAMKV2wCyGH5R+wKxJLR7lcYgPTjSnSF3fJm2CuRNngrpSnbgakajpthmh3UVwaWBA38uhMmw+cwp3AT0colvuE1cor1Yr+Qwh7lSU2C27TjtZxPU44rXMLMFUHJQBal2OAX9pRzqiGv4gcLcBwjCXs8fTwZ+s4ayaMM3nx2U4yGO/lycQdNpsXTkAMq3gzM5D0SyJbs6DJxni4URCb5exLhxHcGZpf7g08UnQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
