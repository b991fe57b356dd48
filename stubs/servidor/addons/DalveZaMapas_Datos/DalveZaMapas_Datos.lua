-- DalveZaMapas_Datos (addon de prueba)
print("DalveZaMapas_Datos cargado")
