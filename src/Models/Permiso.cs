/*
 * Permission entity: a byte key, an optional name, and the RolPermiso rows that link it to roles.
 */
using System.Collections.Generic;

namespace ApiDigitalSilo.Models;

public class Permiso
{
    public byte IdPermiso { get; set; }

    public string? PermisoNombre { get; set; }

    public virtual ICollection<RolPermiso> RolPermisos { get; set; } = new List<RolPermiso>();
}
