/*
 * Hosts the API controllers, runnable as a Windows service, with one CertificaServiceManager
 * shared by all requests.
 */
using EsignApi;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService();
builder.Services.AddControllers();
builder.Services.AddSingleton<CertificaServiceManager>();

var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program { }
