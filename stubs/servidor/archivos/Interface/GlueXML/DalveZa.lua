-- Pantalla de entrada de DalveZa (sustituto de texto).
DALVEZA_BIENVENIDA = "Bienvenido a DalveZa"
