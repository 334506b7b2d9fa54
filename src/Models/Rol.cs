/*
 * Role entity with a byte key and name, one optional Permiso navigation, and collections of its
 * RolPermiso links and users.
 */
using System.Collections.Generic;

namespace ApiDigitalSilo.Models;

public class Rol
{
    public byte IdRol { get; set; }

    public string? RolNombre { get; set; }

    public virtual Permiso? FkIdPermisoNavigation { get; set; }

    public virtual ICollection<RolPermiso> RolPermisos { get; set; } = new List<RolPermiso>();

    public virtual ICollection<Usuario> Usuarios { get; set; } = new List<Usuario>();
}
