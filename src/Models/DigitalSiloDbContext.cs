using Microsoft.EntityFrameworkCore;

namespace ApiDigitalSilo.Models;

public class DigitalSiloDbContext : DbContext
{
    public DigitalSiloDbContext(DbContextOptions<DigitalSiloDbContext> options)
        : base(options)
    {
    }

    public virtual DbSet<Bitacora> Bitacoras { get; set; }

    public virtual DbSet<CriterioTecnico> CriterioTecnicos { get; set; }

    public virtual DbSet<Departamento> Departamentos { get; set; }

    public virtual DbSet<Receta> Receta { get; set; }

    public virtual DbSet<Usuario> Usuarios { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Bitacora>(entity =>
        {
            entity.ToTable("Bitacora");
            entity.HasKey(e => e.IdBitacora);
            entity.Property(e => e.IdBitacora).ValueGeneratedOnAdd();
            entity.HasOne(d => d.FkIdUsuarioNavigation).WithMany(p => p.Bitacoras).HasForeignKey(d => d.FkIdUsuario);
        });

        modelBuilder.Entity<CicloAplicacion>(entity =>
        {
            entity.ToTable("CicloAplicacion");
            entity.HasKey(e => new { e.FkIdGrupo, e.FkIdReceta });
        });

        modelBuilder.Entity<CriterioTecnico>(entity =>
        {
            entity.ToTable("CriterioTecnico");
            entity.HasKey(e => e.IdCriterio);
            entity.Property(e => e.IdCriterio).ValueGeneratedOnAdd();
            entity.Property(e => e.Peso).HasColumnType("decimal(5, 2)");
        });

        modelBuilder.Entity<Departamento>(entity =>
        {
            entity.ToTable("Departamento");
            entity.HasKey(e => e.IdDepartamento);
            entity.Property(e => e.IdDepartamento).ValueGeneratedOnAdd();
        });

        modelBuilder.Entity<Grupo>(entity =>
        {
            entity.ToTable("Grupo");
            entity.HasKey(e => e.IdGrupo);
            entity.Property(e => e.Grupo1).HasColumnName("Grupo");
            entity.HasMany(d => d.CicloAplicacions).WithOne().HasForeignKey(d => d.FkIdGrupo);
        });

        modelBuilder.Entity<Permiso>(entity =>
        {
            entity.ToTable("Permiso");
            entity.HasKey(e => e.IdPermiso);
        });

        modelBuilder.Entity<Receta>(entity =>
        {
            entity.HasKey(e => e.IdReceta);
            entity.Property(e => e.IdReceta).ValueGeneratedNever();
            entity.Property(e => e.RecetaDetalle).HasColumnName("Detalle");
            entity.HasMany(d => d.CicloAplicacions).WithOne().HasForeignKey(d => d.FkIdReceta);
        });

        modelBuilder.Entity<Rol>(entity =>
        {
            entity.ToTable("Rol");
            entity.HasKey(e => e.IdRol);
            entity.HasOne(d => d.FkIdPermisoNavigation).WithMany().HasForeignKey("FkIdPermiso");
        });

        modelBuilder.Entity<RolPermiso>(entity =>
        {
            entity.ToTable("RolPermiso");
            entity.HasKey(e => e.IdRolPermiso);
            entity.Ignore(e => e.RolNombre);
            entity.Ignore(e => e.PermisoNombre);
            entity.HasOne(d => d.FkIdPermisoNavigation).WithMany(p => p.RolPermisos).HasForeignKey(d => d.FkIdPermiso);
            entity.HasOne(d => d.FkIdRolNavigation).WithMany(p => p.RolPermisos).HasForeignKey(d => d.FkIdRol);
        });

        modelBuilder.Entity<Usuario>(entity =>
        {
            entity.ToTable("Usuario");
            entity.HasKey(e => e.IdUsuario);
            entity.Property(e => e.IdUsuario).ValueGeneratedOnAdd();
            entity.HasOne(d => d.FkIdDepartamentoNavigation).WithMany().HasForeignKey(d => d.FkIdDepartamento);
            entity.HasOne(d => d.FkIdRolNavigation).WithMany(p => p.Usuarios).HasForeignKey(d => d.FkIdRol);
        });
    }
}
