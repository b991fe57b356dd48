-- BarraSimple (addon de prueba)
print("BarraSimple cargado")
