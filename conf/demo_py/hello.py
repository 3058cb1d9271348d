# The demo bundle's script: the Python platform sets idcitMain, ConfigInfo_ApplicationName and MainClass, then prints Main().
def Main():
    return u"%s (%s): 简体中文转换为繁体中文" % (ConfigInfo_ApplicationName, MainClass)
