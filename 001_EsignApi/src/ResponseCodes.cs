namespace EsignApi;

/// <summary>
/// Error codes returned in ErrorCode, and the messages thrown or returned with them.
/// </summary>
public static class ResponseCodes
{
    public const string GetCardTerminalsError = "1001";
    public const string CertNotFoundError = "1002";
    public const string CertSignError = "1003";

    public const string GetCardTerminalsExceptionError = "Kart okuyucu bulunamadı.";
    public const string CertNotFoundExceptionError = "İmza sertifikası bulunamadı.";
    public const string LoadValidationPolicyError = "Doğrulama politikası dosyası yüklenemedi.";
}
