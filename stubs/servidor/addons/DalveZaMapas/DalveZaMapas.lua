-- DalveZaMapas (addon de prueba)
print("DalveZaMapas cargado")
