using System;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

// System.Drawing.Common 6.0 runs on Linux (through libgdiplus) only behind this switch.
AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

var builder = WebApplication.CreateBuilder(args);
// The assembly version is exposed through configuration under this key.
builder.Configuration["VersionAsse"] = typeof(Program).Assembly.GetName().Version.ToString();
builder.Services.AddControllers();
// Registered here for the controllers that take IMemoryCache.
builder.Services.AddMemoryCache();

var app = builder.Build();
app.MapControllers();
app.Run();
