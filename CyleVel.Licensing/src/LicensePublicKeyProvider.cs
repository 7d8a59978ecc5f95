namespace CyleVel.Licensing;

/// <summary>
/// The public half of the key that signs the product's licences; the private half is not part of
/// this code base.
/// </summary>
public static class LicensePublicKeyProvider
{
    private const string PublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtVOf+aYIgiBYR0b1iyVe
        g5wrEYL727W+eHvxuwLUGb2qlKuy+3wwV9K2kmOl4p1L7a5AvyMzH9KMMUd08FfJ
        Y6fgx6Lw6H1ZsUwLZYoK/wNaaeiJ8bdaSRQQVcUeX7IGdrcVF8ANz/fwpoWO31fK
        Np4jyVTtJKGQJ54D9b7+YvZRQoM+6o4k3IrfV999LTqtnnHzsREDn3vM3YFfQ7tt
        JfTfkueHixFyoyCXbABHEBWdOZIZkbBVlnMKC5bXEsydEkWa3+mElifT9h9iUAd/
        2YAtbk/QBqRN1ea11JAHyvlby6Wj2Zo/guKJjkpSSjbzidWSmlOjzH3MSY++YNFY
        hQIDAQAB
        -----END PUBLIC KEY-----
        """;

    public static string GetPublicKeyPem() => PublicKeyPem;
}
