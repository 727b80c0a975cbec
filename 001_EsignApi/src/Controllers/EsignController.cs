/*
 * Serves the signing API over HTTP. It can list the card's certificates, sign a batch of files,
 * and report the assembly version. The first two actions hand their work to the single
 * CertificaServiceManager that Program registers.
 */
using EsignApi.Dto;
using Microsoft.AspNetCore.Mvc;

namespace EsignApi.Controllers;

[ApiController]
[Route("api/[controller]")]
public class EsignController : ControllerBase
{
    private readonly CertificaServiceManager _manager;

    public EsignController(CertificaServiceManager manager)
    {
        _manager = manager;
    }

    [HttpGet("GetCardTerminals")]
    public CertificateResponse GetCardTerminals() => _manager.GetCardTerminals();

    /// <summary>
    /// Signs every file with the chosen certificate; the first error is returned instead of the files.
    /// </summary>
    [HttpPost("Sign")]
    public SignResponseDto Sign(SignRequestDto request)
    {
        var response = new SignResponseDto { SignFiles = new List<SignFileDto>() };
        foreach (var file in request.SignFiles)
        {
            // When file.Cades holds an earlier CMS, the result carries both the old and the new
            // signer. The tests do this by passing back a previous output.
            var signed = _manager.GetSign(file.Content, file.Cades, request.CertId, request.Pin,
                                          request.IsZamane, request.ZamaneUser, request.ZamanePassword);
            // The first failing file ends the batch: files already signed are discarded, and only
            // the error code and message go back.
            if (signed.ErrorCode != null)
                return new SignResponseDto { ErrorCode = signed.ErrorCode, Error = signed.Error };
            // Id is copied from the request so the caller can pair outputs with inputs, and the
            // list keeps the request order.
            response.SignFiles.Add(new SignFileDto { Id = file.Id, Content = signed.Content });
        }
        return response;
    }

    [HttpGet("Version")]
    public VersionDto Version() => new VersionDto { Version = typeof(Program).Assembly.GetName().Version?.ToString() };
}
