namespace CalraDex { class EcosystemProduct { } class ProductInventory { } } // placeholder: delete when the real classes are written
