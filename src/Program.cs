/*
 * Builds and runs the ASP.NET Core host. It registers controllers, SignalR, EmailSettings bound
 * from configuration, a ScanningService and Swagger, then adds middleware and maps controller
 * routes and the SignalR hub at /message.
 */
using api.Services;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System;
using Windows.Devices.Geolocation;

class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        
        // Add services to the container.
        builder.Services.AddControllers();
        builder.Services.AddSignalR();
        builder.Services.Configure<api.Models.EmailSettings>(builder.Configuration.GetSection("EmailSettings"));
        // The AllowAll policy admits any origin, method and header; it takes effect only through
        // the UseCors call below.
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowAll", policy =>
            {
                policy.AllowAnyOrigin()
                      .AllowAnyMethod()
                      .AllowAnyHeader();
            });
        });

        // Scoped, so each HTTP request gets its own ScanningService instance.
        builder.Services.AddScoped<ScanningService>();

        // Learn more about configuring Swagger/OpenAPI at https://aka.ms/aspnetcore/swashbuckle
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (app.Environment.IsDevelopment())
        {
            // Swagger and its UI are exposed only in the Development environment.
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();
        // Runs before authorization and the endpoint mappings, so CORS headers apply to controller
        // and hub requests alike.
        app.UseCors("AllowAll");
        app.UseAuthorization();

        app.MapControllers();

        // Map the SignalR hub
        app.MapHub<api.MessageHub>("/message");

        app.Run();
    }
}
