/*
 * Plain holder for login data: user, password, display name, token, role id and role name.
 */
namespace ApiDigitalSilo.Models;

public class Login
{
    public string? User { get; set; }
    public string? Pass { get; set; }
    public string? Name { get; set; }
    public string? Token { get; set; }
    public string? IdRol { get; set; }
    public string? RolNombre { get; set; }
}
