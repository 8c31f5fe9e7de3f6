using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BI.Dane.Raporty
{
    /// <summary>
    /// Parametry uruchomienia raportu. Zapisywane w profilu użytkownika przez XmlSerializer —
    /// tylko publiczne właściwości get/set i listy.
    /// </summary>
    public class ParametryRaportu
    {
        public EPresetOkresu Preset { get; set; }
        /// <summary>Pierwszy dzień okresu własnego.</summary>
        public DateTime? OkresOd { get; set; }
        /// <summary>Ostatni dzień okresu własnego (włącznie).</summary>
        public DateTime? OkresDo { get; set; }
        public ETypDaty TypDaty { get; set; }
        /// <summary>Domyślnie poprzedni okres tej samej długości; Brak = bez porównania.</summary>
        public EPorownanie Porownanie { get; set; } = EPorownanie.Okres;
        /// <summary>Okresy w kolumnach; Brak = bez przestawienia.</summary>
        public EGranulacja Przestawna { get; set; }
        /// <summary>Id wymiarów grupowania w kolejności (w rejestrze — kolumn grupowalnych); pusta = bez grupowania.</summary>
        public List<string> Wymiary { get; set; } = new List<string>();
        /// <summary>Id liczonych miar; null = miary domyślne definicji.</summary>
        public List<string> Miary { get; set; }
        public List<WartoscFiltru> Filtry { get; set; } = new List<WartoscFiltru>();
        /// <summary>Najwięcej wierszy rejestru.</summary>
        public int LimitWierszy { get; set; } = 5000;
        /// <summary>false = bez korekt (warunek <see cref="ZrodloDanych.SqlBezKorekt"/>).</summary>
        public bool ZKorektami { get; set; } = true;
        /// <summary>Miara główna; pusta = pierwsza sumowalna.</summary>
        public string MiaraGlowna { get; set; }
        /// <summary>Nazwa <see cref="EWykres"/>; null = wykres domyślny raportu.</summary>
        public string Wykres { get; set; }

        /// <summary>Okres półotwarty: z gotowego ustawienia liczony od dziś, dla własnego — [OkresOd, OkresDo + 1 dzień).</summary>
        [XmlIgnore]
        public Okres Okres => Preset != EPresetOkresu.Wlasny
            ? Okres.ZPresetu(Preset, DateTime.Today)
            : new Okres((OkresOd ?? DateTime.Today).Date, (OkresDo ?? DateTime.Today).Date.AddDays(1));

        /// <summary>Wartość filtra o danym Id — tworzona, gdy jej nie ma.</summary>
        public WartoscFiltru Filtr(string id)
        {
            var f = Filtry.FirstOrDefault(x => x.Id == id);
            if (f == null)
            {
                f = new WartoscFiltru { Id = id };
                Filtry.Add(f);
            }
            return f;
        }

        /// <summary>Głęboka kopia — zmiany kopii nie wracają do oryginału.</summary>
        public ParametryRaportu Klon()
        {
            var k = (ParametryRaportu)MemberwiseClone();
            k.Wymiary = Wymiary == null ? null : new List<string>(Wymiary);
            k.Miary = Miary == null ? null : new List<string>(Miary);
            k.Filtry = Filtry == null ? null : Filtry.Select(f => new WartoscFiltru
            {
                Id = f.Id,
                Tekst = f.Tekst,
                Wybrane = f.Wybrane == null ? null : new List<string>(f.Wybrane),
                Obiekt = f.Obiekt,
                Obiekt2 = f.Obiekt2
            }).ToList();
            return k;
        }
    }

    /// <summary>Wartość jednego filtra w parametrach raportu.</summary>
    public class WartoscFiltru
    {
        public string Id { get; set; }
        /// <summary>
        /// Tekst, liczba, "1"/"0" przełącznika (pusty = domyślna definicji), data yyyy-MM-dd (pusta = brak).
        /// </summary>
        public string Tekst { get; set; }
        /// <summary>Wybrane klucze listy wielokrotnego wyboru.</summary>
        public List<string> Wybrane { get; set; }
        /// <summary>Wartość {p} ustawiana w kodzie (filtry Wartosc/Zakres); nie zapisywana.</summary>
        [XmlIgnore]
        public object Obiekt { get; set; }
        /// <summary>Wartość {p2} (filtr Zakres); nie zapisywana.</summary>
        [XmlIgnore]
        public object Obiekt2 { get; set; }
    }
}
