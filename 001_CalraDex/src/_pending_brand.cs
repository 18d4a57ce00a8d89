namespace CalraDex { class BrandButton : System.Windows.Forms.Button { } } // placeholder: delete when the real class is written
