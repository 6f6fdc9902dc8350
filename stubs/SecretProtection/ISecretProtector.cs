// Stand-in for the maker's Elladex.SecretProtection package (not served here).
namespace Elladex.SecretProtection;

public interface ISecretProtector
{
    string Protect(string plaintext);
    string Unprotect(string protectedValue);
}
