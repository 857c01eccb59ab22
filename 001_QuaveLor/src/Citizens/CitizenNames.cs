/*
 * Static name pools for generating people: one list of female first names, one of male first names
 * and one shared list of last names, all public arrays with no selection logic of their own.
 */
namespace QuaveLor.Citizens
{
    /// <summary>
    /// A static class, so each pool exists exactly once and is reached without an instance.
    /// </summary>
    public static class CitizenNames
    {
        /// <summary>
        /// Names carry no gender marker of their own; the array they sit in is the only
        /// distinction.
        /// </summary>
        public static readonly string[] Female = {
            "Anna", "Emma", "Mia", "Sophie", "Lena", "Laura", "Julia", "Sarah", "Lea", "Hannah", "Marie", "Lisa",
            "Katharina", "Johanna", "Clara", "Ella", "Nora", "Ida", "Paula", "Greta", "Helga", "Ursula", "Monika",
            "Sabine", "Petra", "Andrea", "Claudia", "Birgit", "Elif", "Ayşe", "Zeynep", "Fatma", "Leyla",
            "Natalia", "Agnieszka", "Olga", "Giulia", "Sofia", "Lin", "Mai", "Amira", "Nadia", "Chiara",
            "Ronja", "Frieda"
        };
        /// <summary>
        /// List lengths are independent, so index each array by its own Length.
        /// </summary>
        public static readonly string[] Male = {
            "Lukas", "Leon", "Finn", "Paul", "Jonas", "Elias", "Noah", "Ben", "Felix", "Max", "Moritz", "Jakob",
            "Tim", "David", "Simon", "Tobias", "Florian", "Stefan", "Thomas", "Michael", "Andreas", "Frank",
            "Jürgen", "Wolfgang", "Klaus", "Dieter", "Günter", "Horst", "Mehmet", "Emre", "Can", "Ahmet", "Yusuf",
            "Piotr", "Tomasz", "Dmitri", "Marco", "Luca", "Minh", "Karim", "Omar", "Erik", "Henrik", "Matteo", "Anton"
        };
        /// <summary>
        /// Shared by both genders; entries include non-ASCII letters such as ü, ß, ş and ı.
        /// </summary>
        public static readonly string[] Last = {
            "Müller", "Schmidt", "Schneider", "Fischer", "Weber", "Meyer", "Wagner", "Becker", "Schulz", "Hoffmann",
            "Schäfer", "Koch", "Bauer", "Richter", "Klein", "Wolf", "Schröder", "Neumann", "Schwarz", "Zimmermann",
            "Braun", "Krüger", "Hofmann", "Hartmann", "Lange", "Schmitt", "Werner", "Krause", "Meier", "Lehmann",
            "Huber", "Kaiser", "Fuchs", "Peters", "Lang", "Scholz", "Möller", "Weiß", "Jung", "Hahn", "Vogel",
            "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Kowalski", "Nowak", "Wiśniewski", "Ivanov", "Petrov",
            "Rossi", "Russo", "Esposito", "Nguyen", "Tran", "Haddad", "Mansour", "Popescu", "Horvat", "Jansen"
        };
    }
}
