/*
 * Defines the Entity Framework context for clients, vehicles, work orders and their service and
 * part lines, stored in a SQLite file. Construction runs a lock-guarded EnsureCreated once per
 * process, and a static flag shared by all instances makes later constructions skip it.
 * OnConfiguring makes sure the app folders exist and points at AppPaths.DatabasePath.
 * OnModelCreating sets the keys and delete rules. Deleting a client clears the link on its
 * vehicles. A client or vehicle that still has work orders cannot be deleted. Deleting a work
 * order removes its service and part lines.
 */
using System;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;

namespace Jallezo.Wpf.Data;

public class BazaKontekst : DbContext
{
    private static readonly object DatabaseInitLock = new();
    private static bool _databaseInitialized;

    public DbSet<Klijent> Klijenti => Set<Klijent>();
    public DbSet<Vozilo> Vozila => Set<Vozilo>();
    public DbSet<RadniNalog> RadniNalozi => Set<RadniNalog>();
    public DbSet<ServisStavka> ServisStavke => Set<ServisStavka>();
    public DbSet<DioStavka> DioStavke => Set<DioStavka>();

    /// <summary>
    /// Because the flag is static, only the first successful construction in a process touches the
    /// database; if creation throws, the flag stays false and the next construction tries again.
    /// </summary>
    public BazaKontekst()
    {
        EnsureDatabaseCreatedOnce();
    }

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        AppPaths.EnsureFolders();

        // Uses the SQLite file only when no provider has already been set on the builder.
        if (!options.IsConfigured)
        {
            options.UseSqlite($"Data Source={AppPaths.DatabasePath}");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Klijent>().HasKey(x => x.Id);
        modelBuilder.Entity<Vozilo>().HasKey(x => x.Id);
        modelBuilder.Entity<RadniNalog>().HasKey(x => x.Id);
        modelBuilder.Entity<ServisStavka>().HasKey(x => x.Id);
        modelBuilder.Entity<DioStavka>().HasKey(x => x.Id);

        modelBuilder.Entity<Vozilo>()
            .HasOne(x => x.Klijent)
            .WithMany(x => x.Vozila)
            .HasForeignKey(x => x.KlijentId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<RadniNalog>()
            .HasOne(x => x.Klijent)
            .WithMany()
            .HasForeignKey(x => x.KlijentId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<RadniNalog>()
            .HasOne(x => x.Vozilo)
            .WithMany()
            .HasForeignKey(x => x.VoziloId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<RadniNalog>()
            .HasMany(x => x.Servisi)
            .WithOne()
            .HasForeignKey(x => x.RadniNalogId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<RadniNalog>()
            .HasMany(x => x.Dijelovi)
            .WithOne()
            .HasForeignKey(x => x.RadniNalogId)
            .OnDelete(DeleteBehavior.Cascade);
    }

    private void EnsureDatabaseCreatedOnce()
    {
        // This unlocked check skips the lock once initialization has succeeded. The second check
        // inside the lock stops two threads that both passed it from each running EnsureCreated.
        if (_databaseInitialized)
            return;

        lock (DatabaseInitLock)
        {
            if (_databaseInitialized)
                return;

            try
            {
                AppPaths.EnsureFolders();
                Database.EnsureCreated();
                _databaseInitialized = true;
                AppLogger.Info("Database initialization checked successfully.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Database initialization failed.", ex);
                // Rethrown after logging so the constructor itself fails and the caller sees the
                // error.
                throw;
            }
        }
    }
}
