/*
 * Exposes bearer-authenticated CRUD endpoints for CriterioTecnico rows through the EF Core
 * context, keyed by a byte id. Reads return entities directly and let exceptions propagate.
 * Create, update and delete save first and then write an audit entry through a new
 * ServiceBitacora, tagged with the caller's Name claim. Caught write failures are logged through
 * ILogsService and answered with 400; Put catches only concurrency failures.
 */
using System.Security.Claims;
using ApiDigitalSilo.Models;
using ApiDigitalSilo.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ApiDigitalSilo.Controllers
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/[controller]")]
    [ApiController]
    public class CriterioTecnicoController : ControllerBase
    {
        private readonly DigitalSiloDbContext dbContext;
        private IConfiguration configuration;
        private ILogsService logs;
        private String stringCon;
        private String username;

        public CriterioTecnicoController(DigitalSiloDbContext context, IConfiguration config, ILogsService iLogs, IHttpContextAccessor httpContextAccessor)
        {
            dbContext = context;
            configuration = config;
            logs = iLogs;
            // Read once per controller instance; it is null when there is no HttpContext or no
            // Name claim, and that null then goes into audit and log text.
            username = httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.Name)?.Value;
            stringCon = configuration.GetConnectionString("conexion");
        }

  
        [HttpGet()]
        public async Task<ActionResult<IEnumerable<CriterioTecnico>>> Get()
        {
        
            return await dbContext.CriterioTecnicos.ToListAsync();
 
        }


        [HttpGet("{id}")]
        public async Task<ActionResult<CriterioTecnico>> Get(Byte id)
        {
         
            // FindAsync checks entities this context already tracks before querying by primary
            // key; a missing row gives null and so 404.
            var dato = await dbContext.CriterioTecnicos.FindAsync(id);

            if (dato == null)

            {
                return NotFound();
            }

            return dato;
 
        }

 
        [HttpPut]
        public async Task<IActionResult> Put([FromBody] CriterioTecnico values)
        {
            // Marks every property of the posted entity as modified without loading the row, so
            // all columns take the body's values; if no row matches the key, SaveChangesAsync
            // affects zero rows and EF raises DbUpdateConcurrencyException.
            dbContext.Entry(values).State = EntityState.Modified;

            try
            {
                await dbContext.SaveChangesAsync();
                string detalle = "Codigo:" + values.IdCriterio + " Detalle criterio:" + values.CriterioDetalle + " Peso:" + values.Peso;
                ServiceBitacora bitacora = new ServiceBitacora(dbContext, configuration, logs);
                // The audit entry is written only after a successful save; an exception from it is
                // not a concurrency exception, so it escapes this handler.
                await bitacora.UpdateBitacora(username, "UPDATE", "CriterioTecnico", "Actualizando criterio tecnico, datos: " +detalle);

                return Ok();
            }
            catch (DbUpdateConcurrencyException ex)
            {
                this.logs.LogError("Funcion: Put([FromBody] CriterioTecnico values). Error: " + ex.Message);
                return BadRequest();
            }

        }



        [HttpPost]
        public async Task<ActionResult<CriterioTecnico>> Post(CriterioTecnico values)
        {

            try
            {
                dbContext.CriterioTecnicos.Add(values);
                // IdCriterio in the audit text is read after the save, so it holds whatever key
                // the context has after the insert.
                await dbContext.SaveChangesAsync();
                ServiceBitacora bitacora = new ServiceBitacora(dbContext, configuration, logs);
                await bitacora.UpdateBitacora(username, "CREATE", "CriterioTecnico", "Codigo: "+ values.IdCriterio + " Detalle"+ values.CriterioDetalle);

                return Ok();
            }
            catch (Exception ex)
            {
                // This also catches failures of the audit call after a committed insert, so a 400
                // does not mean the row was not saved.
                this.logs.LogError("Usuario: "+ username+ ". Funcion: Post(CriterioTecnico dato). Error: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpDelete("{code}")]
        public async Task<IActionResult> Delete(Byte code)
        {
            try
            {
                var dato = await dbContext.CriterioTecnicos.FindAsync(code);

                if (dato == null)
                {
                    return NotFound();
                }

                // The name is read before Remove and SaveChangesAsync, while the row still exists;
                // the byte code widens to int for the lookup.
                string nombre = GetNameCreteria(code);
                dbContext.CriterioTecnicos.Remove(dato);
                await dbContext.SaveChangesAsync();

                ServiceBitacora bitacora = new ServiceBitacora(dbContext, configuration, logs);
                await bitacora.UpdateBitacora(username, "DELETE", "CriterioTecnico", "Se elimino el CriterioTecnico codigo: " + code+" nombre:"+ nombre);

                return Ok(new { mensaje = "Se elimino el CriterioTecnico" });
            }
            catch (Exception ex)
            {
                this.logs.LogError("Usuario: " + username + ". Funcion: Delete(CriterioTecnico dato). Error: " + ex.Message);

                return BadRequest();
            }
        }


        /// <summary>
        /// Runs a synchronous query for the first row with a matching IdCriterio and returns null
        /// when there is none.
        /// </summary>
        private String GetNameCreteria(int code)
        {
            var name = dbContext.CriterioTecnicos?.FirstOrDefault(e => e.IdCriterio == code);
            return name?.CriterioDetalle;
        }

        private bool CriterioTecnicoExists(Byte id)
        {
            return dbContext.CriterioTecnicos.Any(e => e.IdCriterio == id);
        }
    }
}
