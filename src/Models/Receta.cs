/*
 * Recipe entity; its RecetaDetalle property is mapped to the Detalle column by the controller's
 * SQL aliases and parameters.
 */
using System.Collections.Generic;

namespace ApiDigitalSilo.Models;

public class Receta
{
    public byte IdReceta { get; set; }

    public string? Abreviatura { get; set; }

    public string? RecetaDetalle { get; set; }

    public string? Ciclo { get; set; }

    public virtual ICollection<CicloAplicacion> CicloAplicacions { get; set; } = new List<CicloAplicacion>();
}
