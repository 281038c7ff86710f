namespace FenveRen.Keyboards {
    public class QwertyKeyboard : AbstractKeyboard {
        public QwertyKeyboard() {
            // The letters run alphabetically in rows of ten, ten and six, with an empty fourth
            // row.
            this.InitTextButtons("abcdefghij", "klmnopqrst", "uvwxyz", "", true, false);
        }
    }
}
