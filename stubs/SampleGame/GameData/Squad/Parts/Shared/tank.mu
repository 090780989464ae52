tank
body in=tank mesh=1.25,2,1.25 look=Tank:Squad/Parts/Shared/metal
cap in=tank at=0,1.1,0 mesh=1,0.2,1 look=Cap:Squad/Parts/Shared/metal tag=Icon_Hidden
