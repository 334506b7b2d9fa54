using System.Security.Claims;
using ApiDigitalSilo.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace ApiDigitalSilo.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LoginController : ControllerBase
    {
        private readonly DigitalSiloDbContext dbContext;
        private TokenValidationParameters validation;
        private ILogsService logs;

        // The token is signed with the key, issuer and audience that the "Bearer" scheme validates
        public LoginController(DigitalSiloDbContext context, IOptionsMonitor<JwtBearerOptions> bearer, ILogsService iLogs)
        {
            dbContext = context;
            validation = bearer.Get("Bearer").TokenValidationParameters;
            logs = iLogs;
        }

        [HttpPost]
        public async Task<ActionResult<Login>> Post([FromBody] Login login)
        {
            try
            {
                Usuario? usuario = await dbContext.Usuarios.Include(u => u.FkIdRolNavigation)
                    .FirstOrDefaultAsync(u => u.UserName == login.User && u.Contrasena == login.Pass && u.Estado != "Inactivo");

                if (usuario == null)
                {
                    return Unauthorized("Usuario o contrasena incorrectos.");
                }

                var descriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, usuario.UserName) }),
                    Issuer = validation.ValidIssuer,
                    Audience = validation.ValidAudience,
                    Expires = DateTime.UtcNow.AddHours(8),
                    SigningCredentials = new SigningCredentials(validation.IssuerSigningKey, SecurityAlgorithms.HmacSha256)
                };

                return new Login
                {
                    User = usuario.UserName,
                    Name = usuario.Nombre,
                    IdRol = usuario.FkIdRol.ToString(),
                    RolNombre = usuario.FkIdRolNavigation.RolNombre,
                    Token = new JsonWebTokenHandler().CreateToken(descriptor)
                };
            }
            catch (Exception ex)
            {
                logs.LogError("Usuario: " + login.User + ". Funcion: LoginController.Post(). Error en: " + ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
            }
        }
    }
}
