namespace ApiDigitalSilo.Models;

public class Departamento
{
    public byte IdDepartamento { get; set; }

    public string? DepartamentoNombre { get; set; }

    public string? Descripcion { get; set; }
}
