/*
 * Exposes create, read, update and delete HTTP endpoints for Bitacora entries, and every call must
 * carry a Bearer token. Each action works directly on the Bitacoras set of the injected EF Core
 * context. The update action attaches the posted entity and, if saving fails with a concurrency
 * error, calls BitacoraExists to decide between a 404 and rethrowing. Keys are bytes, so a route
 * id outside 0–255 fails model binding and [ApiController] answers 400 before the action runs.
 */
using ApiDigitalSilo.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ApiDigitalSilo.Controllers
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/[controller]")]
    [ApiController]
    public class BitacoraController : ControllerBase
    {
        /// <summary>
        /// Every action in this controller shares this context, so anything it tracks is written by
        /// the next SaveChangesAsync.
        /// </summary>
        private readonly DigitalSiloDbContext _context;

        public BitacoraController(DigitalSiloDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Bitacora>>> GetBitacoras()
        {
            // Loads the whole table in one query, with no filter or paging.
            return await _context.Bitacoras.ToListAsync();
        }

        // GET: api/Bitacora/5
        [HttpGet("{id}")]
        public async Task<ActionResult<Bitacora>> GetBitacora(byte id)
        {
            // FindAsync first looks among entities the context already tracks, and only then
            // queries by primary key.
            var bitacora = await _context.Bitacoras.FindAsync(id);

            if (bitacora == null)
            {
                return NotFound();
            }

            return bitacora;
        }

        // PUT: api/Bitacora
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPut]
        public async Task<IActionResult> PutBitacora(Bitacora bitacora)
        {
            // Setting the state to Modified attaches the entity and marks every property for
            // update, so any field missing from the body is written with its default value.
            _context.Entry(bitacora).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // EF raises this error when the UPDATE affects zero rows; checking again for the
                // key turns a missing id into 404 and rethrows any other conflict.
                if (!BitacoraExists(bitacora.IdBitacora))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            return NoContent();
        }

        // POST: api/Bitacora
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPost]
        public async Task<ActionResult<Bitacora>> PostBitacora(Bitacora bitacora)
        {
            _context.Bitacoras.Add(bitacora);
            await _context.SaveChangesAsync();

            // Returns 201 with a Location header built from GetBitacora and the id, which is read
            // after SaveChangesAsync has stored the row.
            return CreatedAtAction("GetBitacora", new { id = bitacora.IdBitacora }, bitacora);
        }

        // DELETE: api/Bitacora/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteBitacora(byte id)
        {
            var bitacora = await _context.Bitacoras.FindAsync(id);
            if (bitacora == null)
            {
                return NotFound();
            }

            // Remove only marks the entity as deleted; the DELETE statement runs in
            // SaveChangesAsync.
            _context.Bitacoras.Remove(bitacora);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool BitacoraExists(byte id)
        {
            // Runs a synchronous existence query; it is only called after a failed save.
            return _context.Bitacoras.Any(e => e.IdBitacora == id);
        }
    }
}
