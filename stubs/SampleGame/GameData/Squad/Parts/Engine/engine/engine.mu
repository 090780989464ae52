engine
bell in=engine at=0,-0.5,0 turn=0,45,0 mesh=1,1,1 look=Bell:Squad/Parts/Shared/metal
plume in=engine off light
