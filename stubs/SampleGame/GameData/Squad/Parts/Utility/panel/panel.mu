panel
leaf in=panel at=0.5,0,0 mesh=2,0.1,1 look=Panel:Squad/Parts/Shared/metal
