/*
 * Exposes authenticated REST endpoints for user records. Listing and updates go through the Entity
 * Framework context, while single lookup and insert use Dapper over a separate SqlConnection built
 * from the "conexion" connection string. Each write endpoint, after its database change, creates a
 * ServiceBitacora and records an audit entry tagged with the caller's name claim. Failures are
 * caught per action, logged through ILogsService with the caller and method name, and turned into
 * a 500 or 400 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using ApiDigitalSilo.Models;
using ApiDigitalSilo.Services;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ApiDigitalSilo.Controllers
{
    /// <summary>
    /// Every action requires a bearer-authenticated caller, and that caller's Name claim becomes
    /// the audit user.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ApiController]
    [Route("api/[controller]")]
    public class UsuarioController : ControllerBase
    {
        private readonly DigitalSiloDbContext dbContext;

        private IConfiguration configuration;

        private ILogsService logs;

        private string stringCon;

        /// <summary>
        /// Name claim of the current caller, read once per request in the constructor. It is null
        /// when there is no HttpContext or no such claim, and string concatenation then renders it
        /// as empty text.
        /// </summary>
        private string username;

        public UsuarioController(DigitalSiloDbContext context, IConfiguration config, ILogsService iLogs, IHttpContextAccessor httpContextAccessor)
        {
            this.dbContext = context;
            configuration = config;
            logs = iLogs;
            username = httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.Name)?.Value;
            stringCon = configuration.GetConnectionString("conexion");
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Usuario>>> Get()
        {
            try
            {
                // Eager-loads the department and the role, then the role's RolPermisos rows with
                // each permission entity, so the response carries the full permission tree. No
                // filter is applied, so users marked inactive by DeleteUsuario are listed too.
                return await dbContext.Usuarios.Include(u => u.FkIdDepartamentoNavigation).Include(u => u.FkIdRolNavigation).ThenInclude(rol => rol.RolPermisos).ThenInclude(permiso => permiso.FkIdPermisoNavigation).ToListAsync();
            }
            catch (Exception e)
            {
                logs.LogError("Usuario: " + username + ". Funcion: UsuarioController.Get(). Error en: " + e.Message);

                return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
            }
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Usuario>> Get(int id)
        {
            Usuario usuario = new Usuario();
            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    // The inner joins mean a user whose department or role row is missing yields
                    // no row, and so a 404. The aliases give the joined names distinct column
                    // names, which Dapper maps onto members by name.
                    string sqlQuery = @"SELECT 
                                    u.IdUsuario,
                                    u.FkIdDepartamento,
                                    u.FkIdRol,
                                    u.Cedula,
                                    u.UserName,
                                    u.Contrasena,
                                    u.Nombre,
                                    u.Estado,
                                    d.DepartamentoNombre AS NombreDepartamento,
                                    r.RolNombre AS NombreRol
                                FROM 
                                    Usuario u
                                JOIN 
                                    Departamento d ON u.FkIdDepartamento = d.IdDepartamento
                                JOIN 
                                    Rol r ON u.FkIdRol = r.IdRol
                                WHERE 
                                    u.IdUsuario = @Id";
                    // Dapper returns null for zero rows and throws when more than one row comes
                    // back; that exception lands in the 500 branch.
                    usuario = await connection.QuerySingleOrDefaultAsync<Usuario>(sqlQuery, new
                    {
                        Id = id
                    });
                    // A row with a null Cedula is treated the same as a missing user.
                    if (usuario == null || usuario.Cedula == null)
                    {
                        logs.LogError("Usuario: " + username + ". Funcion: UsuarioController.Get(int id). Usuario no encontrado, id " + id);

                        return NotFound();
                    }
                }
            }
            catch (Exception e)
            {
                logs.LogError("Usuario: " + username + ". Funcion: UsuarioController.Get(int id). Error en: " + e.Message);

                return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
            }

            return Ok(usuario);
        }

        [HttpPost]
        public async Task<ActionResult<Usuario>> Post(Usuario datos)
        {
            try
            {
                // Obtener el token de la solicitud
                string token = HttpContext.Request.Headers["Authorization"].ToString().Replace("Bearer ", "");

                // The header value has its "Bearer " prefix stripped, so a missing header gives an
                // empty string and a 401. The token is not used beyond this check.
                if (string.IsNullOrEmpty(token))
                {
                    return Unauthorized("Token no encontrado en la solicitud.");
                }

                // Conexion a la bd
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    // Dapper fills each @ parameter from the same-named property of datos.
                    // IdUsuario is not in the column list.
                    string sqlQuery = "INSERT INTO Usuario (FkIdDepartamento, FkIdRol, Cedula, UserName, Contrasena, Nombre, Estado) VALUES (@FkIdDepartamento, @FkIdRol, @Cedula, @UserName, @Contrasena, @Nombre, @Estado)";

                    // Utilizar Dapper para ejecutar la consulta
                    await connection.ExecuteAsync(sqlQuery, datos);

                    // The audit entry is written only after the insert has run. If the audit call
                    // throws, the inserted row stays and the client still gets a 400.
                    ServiceBitacora bitacora = new ServiceBitacora(dbContext, configuration, logs);
                    await bitacora.UpdateBitacora(username, "CREATE", "Usuario", datos.Nombre);
                }
            }
            catch (Exception e)
            {
                logs.LogError("Usuario: " + username + ". Funcion: Post(Usuario dato). Error: " + e.Message);

                return BadRequest();
            }

            return Ok("Se guardo el usuario");
        }

        [HttpPut]
        public async Task<IActionResult> Put([FromBody] Usuario values)
        {
            try
            {
                // Marking the detached entity Modified makes SaveChanges update every mapped
                // column of the row whose key matches values.IdUsuario. Fields the client omits
                // are therefore saved with whatever default the deserialized object holds.
                dbContext.Entry(values).State = EntityState.Modified;
                await dbContext.SaveChangesAsync();

                // For IdUsuario 7 the text starts "Codigo:7 Nombre:" followed by the name.
                // Contrasena and Estado are not included.
                string datos = "Codigo:" + values.IdUsuario +
                                " Nombre:" + values.Nombre +
                                " Cod departamento:" + values.FkIdDepartamento +
                                " Cod Rol:" + values.FkIdRol +
                                " # cedula:" + values.Cedula +
                                " Nombre usuario:" + values.UserName;

                ServiceBitacora bitacora = new ServiceBitacora(dbContext, configuration, logs);
                await bitacora.UpdateBitacora(username, "UPDATE", "Usuario", "Actualizando usuario, datos: " + datos);

                return Ok();
            }
            catch (Exception ex)
            {
                logs.LogError("Funcion: Put([FromBody] Usuario values). Error: " + ex.Message);

                return BadRequest();
            }
        }

        [HttpDelete("{code}")]
        public async Task<IActionResult> DeleteUsuario(byte code)
        {
            try
            {
                // FindAsync looks up by primary key and checks entities the context already tracks
                // before querying.
                Usuario search = await dbContext.Usuarios.FindAsync(code);

                if (search != null)
                {
                    // Deletion is soft: the row stays and only its Estado becomes "Inactivo".
                    search.Estado = "Inactivo";

                    // Guardar los cambios en la base de datos después de actualizar
                    await dbContext.SaveChangesAsync();

                    ServiceBitacora bitacora = new ServiceBitacora(dbContext, configuration, logs);
                    // GetNameUser runs after the save and reads through the same context, so the
                    // name comes from the row just marked inactive.
                    await bitacora.UpdateBitacora(username, "DELETE", "Usuario", "Se elimino el usuario codigo: " + code + " nombre:" + GetNameUser(code));

                    return Ok(new { message = "Se elimino el usuario" });
                }

                return NotFound();
            }
            catch (Exception e)
            {
                logs.LogError("Usuario: " + username + ". Funcion: DeleteUsuario(int code). Error en: " + e.Message);
            }

            // Reached only after the catch block, since both the found and not-found paths return
            // earlier.
            return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
        }

        // Funciones
        private string GetNameUser(int code)
        {
            // Returns null when no user has that id.
            Usuario? search = dbContext.Usuarios?.FirstOrDefault(e => e.IdUsuario == code);

            return search?.Nombre;
        }
    }
}
