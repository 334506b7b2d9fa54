/*
 * Entity for a group: byte key, optional name, closing date, a flag and its CicloAplicacion
 * children.
 */
using System;
using System.Collections.Generic;

namespace ApiDigitalSilo.Models;

public class Grupo
{
    public byte IdGrupo { get; set; }

    public string? Grupo1 { get; set; }

    public DateOnly FechaCierre { get; set; }

    public bool EsVecinal { get; set; }

    public virtual ICollection<CicloAplicacion> CicloAplicacions { get; set; } = new List<CicloAplicacion>();
}
