namespace FenveRen.Keyboards {
    public class QwertyKeyboard : AbstractKeyboard {
        public QwertyKeyboard() {
            // The letters follow the QWERTY layout in rows of ten, nine and seven, with an empty
            // fourth row.
            this.InitTextButtons("qwertyuiop", "asdfghjkl", "zxcvbnm", "", true, false);
        }
    }
}
