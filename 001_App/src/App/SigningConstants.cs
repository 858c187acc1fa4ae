/*
 * Holds two compile-time string constants used for signing; both are inlined into any code in the
 * assembly that references them.
 */
namespace App
{
    internal static class SigningConstants
    {
        internal const string AppIdentifier = "<APP_IDENTIFIER>";
        /// <summary>
        /// An RSA public key in .NET XML form with only Modulus and Exponent, so it can verify
        /// signatures but cannot create them.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>wVWsjEnsOaxX2zg1g7jUci8wu1oDzhhYOFPf2xwhUxU8/Y4ffEK+TEFOnUE+L7c7p8dhrdxadcg7q51LUcrMHIGiAktXOv6eDFyxLGm/ptd7p/M/zeJp3BVsF+AxHLy3Er7k7/8sHInblcs0a2j7kfh9LDv87MVP5dXjESOMguo279IuFAXSjoKiIqAx3gl8lAqKikYbDweTwljEBYtnHy2yPcPZy31g7DVTghyCvJs6vkdufnxBRAYumQAlGon1eXAqIeyP0vCLTQ/21Lo8XIrskpH79wP2mFhcRSoU2gg2f5YUTzeX2tAfNk60vHonuSIQ6hAveL5+v4uz1hxEJMV3qDVCnh2iAx17lyyS4eQAmSyAghFfXe0IQkId7D3XR/XVBB/ObuJYlAwPLHwMaU+lzcWqUqGs4WsHAncZ+ksCFsUxIf3ZF8DXgv3qcwkuBd43p3vcjI7bFijzpbZZFor/xDacuY8j7NMfqQSTLF6YFx7/Qilbe+ISMw/5VW1/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
