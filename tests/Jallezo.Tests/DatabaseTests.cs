/*
 * xUnit tests of the database model through BazaKontekst. A work order with its service and part
 * lines must read back with its links, and deleting the order must take its lines with it. An
 * order must block the deletion of its vehicle and its client, and deleting a client with no
 * orders must leave its vehicle without an owner. Each step uses its own context, so reads come
 * from the database rather than from objects a previous context is still tracking.
 */
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Jallezo.Tests;

public class DatabaseTests
{
    private static async Task<(Klijent klijent, Vozilo vozilo)> DodajKlijentaSaVozilomAsync()
    {
        // Only the vehicle is added. The client comes along through the vehicle's navigation, and
        // SaveChangesAsync fills in both Ids before they are returned.
        using var db = new BazaKontekst();
        var klijent = new Klijent { ImePrezime = "Amir Hodžić", Telefon = "061 222 333" };
        var vozilo = new Vozilo { Marka = "Škoda", Model = "Octavia", Registracija = "E12-K-345", Klijent = klijent };
        db.Vozila.Add(vozilo);
        await db.SaveChangesAsync();
        return (klijent, vozilo);
    }

    [Fact]
    public async Task WorkOrderWithLines_ReadsBack_AndDeletingItTakesItsLines()
    {
        var (klijent, vozilo) = await DodajKlijentaSaVozilomAsync();
        // The first save has created the database file at AppPaths.DatabasePath.
        Assert.True(File.Exists(AppPaths.DatabasePath));

        int nalogId;
        using (var db = new BazaKontekst())
        {
            var nalog = new RadniNalog
            {
                KlijentId = klijent.Id,
                VoziloId = vozilo.Id,
                Datum = new DateTime(2026, 12, 1),
                Kilometraza = 150000,
                Opis = "Mali servis",
                Servisi = { new ServisStavka { Naziv = "Zamjena ulja", Sati = 1.5m, Cijena = 50m } },
                Dijelovi = { new DioStavka { Naziv = "Filter ulja", Kolicina = 2, Cijena = 12.5m } }
            };
            db.RadniNalozi.Add(nalog);
            await db.SaveChangesAsync();
            // The Id is known only after the save, and the later contexts look the order up by it.
            nalogId = nalog.Id;
        }

        using (var db = new BazaKontekst())
        {
            // Each Include loads the related rows in the same query. Without them, the assertions
            // below would find the navigations null and the lists empty.
            var nalog = await db.RadniNalozi
                .Include(x => x.Klijent)
                .Include(x => x.Vozilo)
                .Include(x => x.Servisi)
                .Include(x => x.Dijelovi)
                .SingleAsync(x => x.Id == nalogId);

            Assert.Equal("Amir Hodžić", nalog.Klijent!.ImePrezime);
            Assert.Equal("E12-K-345", nalog.Vozilo!.Registracija);
            // The order's status was never set here, so the model's default of Otvoren must come
            // back from the database.
            Assert.Equal("Otvoren", nalog.Status);
            Assert.Equal(1.5m, Assert.Single(nalog.Servisi).Sati);
            Assert.Equal(12.5m, Assert.Single(nalog.Dijelovi).Cijena);
        }

        // Deleted without loading its lines: the database's cascade removes them.
        using (var db = new BazaKontekst())
        {
            db.RadniNalozi.Remove(await db.RadniNalozi.SingleAsync(x => x.Id == nalogId));
            await db.SaveChangesAsync();
        }

        using (var db = new BazaKontekst())
        {
            Assert.False(await db.ServisStavke.AnyAsync(x => x.RadniNalogId == nalogId));
            Assert.False(await db.DioStavke.AnyAsync(x => x.RadniNalogId == nalogId));
        }
    }

    [Fact]
    public async Task Links_KeepTheirDeleteRules()
    {
        var (klijent, vozilo) = await DodajKlijentaSaVozilomAsync();

        using (var db = new BazaKontekst())
        {
            // The order sets only the two required links and a date; it has no lines.
            db.RadniNalozi.Add(new RadniNalog { KlijentId = klijent.Id, VoziloId = vozilo.Id, Datum = DateTime.Today });
            await db.SaveChangesAsync();
        }

        // An order holds on to its vehicle and its client (Restrict).
        using (var db = new BazaKontekst())
        {
            db.Vozila.Remove(await db.Vozila.SingleAsync(x => x.Id == vozilo.Id));
            // The delete is refused because of the order created above. Each refused attempt uses
            // its own context, so the failed tracked deletion does not carry into the next
            // attempt.
            await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        }

        using (var db = new BazaKontekst())
        {
            db.Klijenti.Remove(await db.Klijenti.SingleAsync(x => x.Id == klijent.Id));
            await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        }

        // A client without orders can go; its vehicle stays, without an owner (SetNull).
        var (drugiKlijent, drugoVozilo) = await DodajKlijentaSaVozilomAsync();

        using (var db = new BazaKontekst())
        {
            // Only the client is loaded, not its vehicle, so clearing the vehicle's link is left
            // to the database's SetNull rule.
            db.Klijenti.Remove(await db.Klijenti.SingleAsync(x => x.Id == drugiKlijent.Id));
            await db.SaveChangesAsync();
        }

        using (var db = new BazaKontekst())
        {
            // A fresh context reads the vehicle back from the database, where its KlijentId must
            // now be null.
            var ostalo = await db.Vozila.SingleAsync(x => x.Id == drugoVozilo.Id);
            Assert.Null(ostalo.KlijentId);
        }
    }
}
